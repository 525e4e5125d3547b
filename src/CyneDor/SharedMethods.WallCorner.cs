/*
 * Builds corner solids for walls held in Grasshopper data trees, unions them with the walls, and
 * sorts and trims polyline corners for cut-line geometry. BaseVerticPt keeps the intersection
 * curves that overlap edges of at least two wall breps and returns their end points. ConerBrep
 * takes branches of base points, offsets the non-vertical wall edges meeting each point by half
 * the material thickness, closes the offsets into outlines and lofts them into capped breps,
 * recording which wall surfaces supplied the edges. UnionOneByOne feeds those corners and the
 * walls through Union in two passes. Tree paths are the only link between these steps, so path
 * shapes must agree across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Collections;

namespace CyneDor
{
    internal static partial class SharedMethods
    {
        /// <summary>
        /// Unions the breps of each branch separately and returns them under the same path. Input
        /// breps are never modified, because only duplicates are repaired, unioned or returned. A
        /// null or empty tree gives an empty tree.
        /// </summary>
        internal static DataTree<Brep> Union(DataTree<Brep> input)
        {
            if (input == null || input.DataCount == 0)
            {
                return new DataTree<Brep>();
            }

            DataTree<Brep> results = new DataTree<Brep>();

            foreach (GH_Path path in input.Paths)
            {
                var breps = input.Branch(path);
                if (breps == null || breps.Count == 0)
                {
                    continue;
                }

                // A one-brep branch has nothing to union with, so it is copied through unchanged.
                if (breps.Count < 2)
                {
                    results.AddRange(breps.Select(b => b.DuplicateBrep()), path);
                    continue;
                }

                var prepared = new List<Brep>();
                foreach (Brep brep in breps)
                {
                    // Each copy is repaired, has kinked faces split, is flipped if its normals
                    // point inward, and is standardized before the boolean union. The flip matters
                    // because a solid oriented inward would otherwise be handled as a hole in the
                    // union.
                    Brep copy = brep.DuplicateBrep();
                    copy.Repair(Tol());
                    copy.Faces.SplitKinkyFaces();
                    if (copy.SolidOrientation == BrepSolidOrientation.Inward)
                    {
                        copy.Flip();
                    }
                    copy.Standardize();
                    prepared.Add(copy);
                }

                // A union that fails or gives nothing falls back to joining the breps along shared
                // edges. If that also fails, the untouched copies are kept so that the branch is
                // not lost.
                Brep[] union = Brep.CreateBooleanUnion(prepared, Tol());
                if (union == null || union.Length == 0)
                {
                    union = Brep.JoinBreps(prepared, Tol());
                }

                if (union != null && union.Length > 0)
                {
                    results.AddRange(union, path);
                }
                else
                {
                    results.AddRange(breps.Select(b => b.DuplicateBrep()), path);
                }
            }

            // Coplanar faces are merged on every result, including single-brep copies and fallback
            // copies, so that each union seam leaves no split faces behind.
            DataTree<Brep> cleaned = new DataTree<Brep>();
            foreach (GH_Path path in results.Paths)
            {
                foreach (Brep brep in results.Branch(path))
                {
                    brep.MergeCoplanarFaces(Tol());
                    cleaned.Add(brep, path);
                }
            }

            return cleaned;
        }

        /// <summary>
        /// Returns the start and end points of every intersection curve that overlaps edges of two
        /// or more wall breps. Each kept curve gets its own branch, named by its source path plus
        /// its index in that branch, so every output branch holds exactly two points.
        /// </summary>
        internal static DataTree<Point3d> BaseVerticPt(DataTree<Curve> intersectVertic,DataTree<Brep>wallSrf)
        {
            // The curves are regrouped by LowerBranch and deduplicated before any test, so each
            // curve index below refers to this cleaned tree rather than to the input.
            DataTree<Curve> t_intersectVertic = DelDupCrv(LowerBranch(intersectVertic));
            DataTree<Curve> verticalCurve = new DataTree<Curve>();
            foreach(GH_Path path in t_intersectVertic.Paths)
            {
                List<Curve> curves = t_intersectVertic.Branch(path);
                for(int i = 0; i < curves.Count; i++)
                {
                    Curve curve = curves[i];
                    List<Brep> crossSrf = new List<Brep>();
                    // Every wall brep in every branch is tested against the curve, not only the
                    // breps in the matching branch.
                    foreach(GH_Path path1 in wallSrf.Paths)
                    {
                        foreach(Brep brep1 in wallSrf.Branch(path1))
                        {
                            bool overlapped = false;
                            foreach (BrepEdge brepEdge in brep1.Edges)
                            {
                                // Only an overlap event counts, so an edge that merely crosses the
                                // curve at a point does not qualify. The first overlapping edge is
                                // enough, and each brep is added at most once.
                                var intersection = Intersection.CurveCurve(curve, brepEdge, Tol(), Tol());
                                if (intersection != null)
                                {
                                    foreach (IntersectionEvent inter in intersection)
                                    {
                                        if (inter.IsOverlap)
                                        {
                                            overlapped = true;
                                            break;
                                        }
                                    }
                                }
                                if (overlapped)
                                {
                                    break;
                                }
                            }
                            if (overlapped)
                            {
                                crossSrf.Add(brep1);
                            }
                        }
                    }

                    // Two or more overlapping breps mean the curve lies on a seam shared by walls.
                    // A curve overlapping a single wall's edge is dropped.
                    if (crossSrf.Count >= 2)
                    {
                        // Appending i gives each kept curve a separate branch. For example, the
                        // third curve of branch {0} goes to {0;2}.
                        GH_Path newPath = path.AppendElement(i);
                        verticalCurve.Add(curve, newPath);
                    }
                }
            }
            DataTree<Point3d> AllVerticPt = new DataTree<Point3d>();
            foreach (GH_Path path in verticalCurve.Paths)
            {
                foreach(Curve curve in verticalCurve.Branch(path))
                {
                    AllVerticPt.Add(curve.PointAtStart, path);
                    AllVerticPt.Add(curve.PointAtEnd, path);
                }
            }
            return AllVerticPt;
        }

        /// <summary>
        /// Returns capped corner breps for the base points, together with a tree that records,
        /// under the first index of each base path, the index of each wall surface in that branch
        /// that supplied a used edge. Base point paths must have two indices, because the corners
        /// are later matched back to their points by rebuilding {first;second} and indexing the
        /// branch with the third path element. An index can appear more than once when several
        /// edges come from one surface.
        /// </summary>
        internal static (DataTree<Brep>, DataTree<int>) ConerBrep(DataTree<Point3d> basePt, DataTree<Brep> wallsrf, double wall_material_thickness)
        {
            DataTree<Curve> crvDT = new DataTree<Curve>();
            DataTree<int> indexTree = new DataTree<int>();

            foreach (var path in basePt.Paths)
            {
                List<Point3d> pts = basePt.Branch(path);

                // Wall surfaces are looked up only by the first index of the point path. For
                // example, points under {3;1} use the walls in branch {3}.
                GH_Path pathWithZero = new GH_Path(path.Indices[0]);
                List<Brep> surfaces = wallsrf.Branch(pathWithZero);
                if (surfaces == null || surfaces.Count == 0)
                    continue;

                for (int i = 0; i < pts.Count; i++)
                {
                    Point3d pt = pts[i];
                    GH_Path currentPath = path.AppendElement(i);

                    List<Curve> selectedEdges = new List<Curve>();
                    List<int> sourceIndices = new List<int>();

                    for (int s = 0; s < surfaces.Count; s++)
                    {
                        foreach (BrepEdge edge in surfaces[s].Edges)
                        {
                            Point3d start = edge.EdgeCurve.PointAtStart;
                            Point3d end = edge.EdgeCurve.PointAtEnd;

                            // An edge counts as meeting the point when either end lies within
                            // Tol() of it.
                            if (start.DistanceTo(pt) < Tol() || end.DistanceTo(pt) < Tol())
                            {
                                Vector3d direction = end - start;
                                direction.Unitize();
                                // Edges whose unit direction is within Tol() of parallel to the Z
                                // axis are skipped, so only horizontal or sloped edges shape the
                                // corner outline.
                                if (!(Math.Abs(direction * Vector3d.ZAxis) > 1 - Tol()))
                                {
                                    selectedEdges.Add(edge.EdgeCurve);
                                    sourceIndices.Add(s);
                                }
                            }
                        }
                    }

                    if (selectedEdges.Count == 0)
                        continue;

                    // With three or more candidate edges, only the pair that opens widest at the
                    // point is kept. A single edge is kept alone, and two edges are kept as they
                    // are.
                    if (selectedEdges.Count >= 3)
                    {
                        int idx1 = 0, idx2 = 1;
                        double maxAngle = -1;

                        for (int a = 0; a < selectedEdges.Count; a++)
                        {
                            for (int b = a + 1; b < selectedEdges.Count; b++)
                            {
                                Vector3d dirA = selectedEdges[a].PointAtEnd - selectedEdges[a].PointAtStart;
                                Vector3d dirB = selectedEdges[b].PointAtEnd - selectedEdges[b].PointAtStart;

                                // 反向修正（确保方向一致性）
                                if (selectedEdges[a].PointAtStart.DistanceTo(pt) < Tol())
                                    dirA = -dirA;
                                if (selectedEdges[b].PointAtStart.DistanceTo(pt) < Tol())
                                    dirB = -dirB;

                                dirA.Unitize();
                                dirB.Unitize();

                                // The dot product is clamped to [-1, 1] before Acos, so rounding
                                // just past 1 cannot give NaN. Both directions have been flipped
                                // to face the point, so the angle compares the edges as they leave
                                // it.
                                double angleRad = Math.Acos(Math.Max(-1.0, Math.Min(1.0, dirA * dirB)));
                                if (angleRad > maxAngle)
                                {
                                    maxAngle = angleRad;
                                    idx1 = a;
                                    idx2 = b;
                                }
                            }
                        }

                        Vector3d finalDirA = selectedEdges[idx1].PointAtEnd - selectedEdges[idx1].PointAtStart;
                        Vector3d finalDirB = selectedEdges[idx2].PointAtEnd - selectedEdges[idx2].PointAtStart;
                        finalDirA.Unitize();
                        finalDirB.Unitize();

                        // The widest pair is rejected if the two edges are nearly parallel in
                        // either direction. In that case the point produces no corner at all, not
                        // even from the other edges.
                        if (Math.Abs(finalDirA * finalDirB) > 1 - Tol())
                        {
                            continue; // 如果两个边方向几乎重合，不生成
                        }

                        // sourceIndices is trimmed in the same way so that index e still pairs
                        // with edge e.
                        selectedEdges = new List<Curve> { selectedEdges[idx1], selectedEdges[idx2] };
                        sourceIndices = new List<int> { sourceIndices[idx1], sourceIndices[idx2] };
                    }


                    // 写入选中的边
                    for (int e = 0; e < selectedEdges.Count; e++)
                    {
                        crvDT.Add(selectedEdges[e], currentPath);
                        // Surface indices go under the single-index wall path, so indices from all
                        // points of one wall group collect in one branch.
                        indexTree.Add(sourceIndices[e], new GH_Path(path.Indices[0]));
                    }
                }
            }

            // UpperBranch is applied to the untouched input, and its branches are merged later by
            // path with the offset points, so its paths must line up with the three-index edge
            // paths.
            DataTree<Point3d> basePts = UpperBranch(basePt);
            DataTree<Point3d> startPts = new DataTree<Point3d>();
            foreach (GH_Path path in crvDT.Paths)
            {
                List<Curve> crvs = crvDT.Branch(path);
                List<Point3d> basePtBranch = basePt.Branch(new Grasshopper.Kernel.Data.GH_Path(new int[] { path.Indices[0], path.Indices[1] }));
                if (basePtBranch == null || basePtBranch.Count == 0)
                    continue;
                // The third path element is the point index appended earlier. For example, path
                // {0;1;4} takes point 4 of branch {0;1}.
                Point3d B = basePtBranch[path.Indices[2]];
                foreach (Curve crv in crvs)
                {
                    Vector3d dir = crv.PointAtEnd - crv.PointAtStart;
                    dir.Unitize();
                    // Crossing the edge direction with Z gives a horizontal normal. For an edge
                    // along +X this is (0,-1,0), so with a thickness of 100 the candidates are B
                    // moved 50 toward -Y and 50 toward +Y.
                    Vector3d norm = Vector3d.CrossProduct(dir, Vector3d.ZAxis);
                    norm.Unitize();
                    double half = wall_material_thickness / 2.0;
                    Point3d P1 = B + norm * half;
                    Point3d P2 = B - norm * half;
                    Point3d candidatePt = Point3d.Unset;
                    foreach (Curve otherCrv in crvs)
                    {
                        if (!ReferenceEquals(otherCrv, crv))
                        {
                            // The midpoint of the first other edge in the branch serves as a
                            // reference. The offset point farther from it is chosen, which puts
                            // the offset on the side away from the other wall. With no other edge,
                            // P1 is used.
                            candidatePt = (otherCrv.PointAtStart + otherCrv.PointAtEnd) / 2.0;
                            break;
                        }
                    }
                    if (candidatePt == Point3d.Unset)
                    {
                        startPts.Add(P1, path);
                        continue;
                    }
                    Point3d best = P1.DistanceTo(candidatePt) > P2.DistanceTo(candidatePt) ? P1 : P2;
                    startPts.Add(best, path);
                }
            }
            DataTree<Curve> crvDT_extension = new DataTree<Curve>();
            foreach (GH_Path path in startPts.Paths)
            {
                // Start points and edges were added to their branches in the same order, so start
                // point i pairs with edge i.
                List<Point3d> bases = startPts.Branch(path);
                List<Curve> crvs = crvDT.Branch(path);
                if (crvs == null || crvs.Count == 0 || bases == null || bases.Count == 0)
                    continue;
                for (int i = 0; i < bases.Count; i++)
                {
                    Point3d basePoint = bases[i];
                    Curve baseCrv = crvs[i];
                    Vector3d dir = baseCrv.PointAtEnd - baseCrv.PointAtStart;
                    dir.Unitize();
                    // Each line runs 10000 units both ways through its start point, parallel to
                    // its edge. This is long enough for offset lines from two walls at one corner
                    // to meet.
                    Point3d ext = basePoint + dir * 10000;
                    Curve extendedLine = new LineCurve(basePoint - dir * 10000, ext);
                    crvDT_extension.Add(extendedLine, path);
                }
            }
            DataTree<Point3d> intersectionPts = new DataTree<Point3d>();
            foreach (GH_Path path in crvDT_extension.Paths)
            {
                List<Curve> crvs = crvDT_extension.Branch(path);
                if (crvs != null && crvs.Count >= 2)
                {
                    for (int a = 0; a < crvs.Count; a++)
                    {
                        for (int b = a + 1; b < crvs.Count; b++)
                        {
                            // Every pair of extended lines in a branch is intersected, and PointA
                            // of each event is kept. This gives the inner corner where the offset
                            // faces cross.
                            var intersection = Intersection.CurveCurve(crvs[a], crvs[b], Tol(), Tol());
                            if (intersection != null && intersection.Count > 0)
                            {
                                foreach (var pt in intersection)
                                {
                                    intersectionPts.Add(pt.PointA, path);
                                }
                            }
                        }
                    }
                }
            }
            // Merge and connect candidate points
            DataTree<Point3d> candidatePTs = new DataTree<Point3d>();
            // Offset points, crossing points and the UpperBranch base points are pooled per path.
            // Branches that share a path are combined.
            candidatePTs.MergeTree(startPts);
            candidatePTs.MergeTree(intersectionPts);
            candidatePTs.MergeTree(basePts);
            DataTree<Curve> filteredCrvs = new DataTree<Curve>();
            foreach (GH_Path path in candidatePTs.Paths)
            {
                List<Point3d> pts = candidatePTs.Branch(path);
                // At least three points are needed to make a closed outline with area.
                if (pts == null || pts.Count < 3)
                    continue;
                Point3d center = new Point3d(
                pts.Average(p => p.X),
                pts.Average(p => p.Y),
                pts.Average(p => p.Z)
                );
                // Points are ordered by their polar angle around the centroid, measured in XY
                // only, so the outline is built as a plan polygon whatever the Z of each point.
                List<Point3d> sortedPts = pts.OrderBy(p => Math.Atan2((p.Y - center.Y), (p.X - center.X))).ToList();
                // The first point is repeated at the end to close the polyline.
                sortedPts.Add(sortedPts[0]);
                Polyline polyline = new Polyline(sortedPts);
                filteredCrvs.Add(polyline.ToNurbsCurve(), path);
            }
            // LowerBranch regroups the outlines so that outlines belonging together share a
            // branch, and the loft below needs at least two outlines in one branch.
            DataTree<Curve> filteredCrvs1 = LowerBranch(filteredCrvs);
            DataTree<Brep> cornerBrep = new DataTree<Brep>();
            foreach (GH_Path path in filteredCrvs1.Paths)
            {
                List<Curve> curves = filteredCrvs1.Branch(path);
                if (curves != null && curves.Count >= 2)
                {
                    // The outlines are lofted as an open, normal loft. CapPlanarHoles then tries
                    // to close the ends.
                    Brep[] loftBreps = Brep.CreateFromLoft(curves, Point3d.Unset, Point3d.Unset, LoftType.Normal, false);
                    if (loftBreps != null && loftBreps.Length > 0)
                    {
                        foreach (Brep b in loftBreps)
                        {
                            // capped brep
                            Brep brep = b.CapPlanarHoles(Tol());
                            // If capping fails, the open loft is kept so that the corner still
                            // appears.
                            if (brep == null)
                            {
                                brep = b;
                            }
                            cornerBrep.Add(brep, path);
                        }
                    }
                }
            }
            return (LowerBranch(cornerBrep), indexTree);
        }

        /// <summary>
        /// Unions wall breps with corner breps in two passes. Walls whose index is listed in
        /// wallsrf_idx under the same path are unioned first with corner breps that share their
        /// path. The remaining walls are then unioned with that result. A wall path with no entry
        /// in wallsrf_idx sends all its walls to the second pass.
        /// </summary>
        internal static DataTree<Brep> UnionOneByOne(DataTree<Brep> wallBrep,DataTree<Brep> cornerBrep,DataTree<int> wallsrf_idx)
        {
            DataTree<Brep> horiSrf = new DataTree<Brep>();
            DataTree<Brep> vertSrf = new DataTree<Brep>();

            foreach (GH_Path path in wallBrep.Paths)
            {
                List<Brep> breps = wallBrep.Branch(path);
                if (breps == null || breps.Count == 0)
                    continue;

                HashSet<int> verticalSet = new HashSet<int>();
                if (wallsrf_idx.PathExists(path))
                    verticalSet = new HashSet<int>(wallsrf_idx.Branch(path));

                for (int i = 0; i < breps.Count; i++)
                {
                    // The test uses the position of the brep in its branch, so wallsrf_idx must
                    // index the same branch order as wallBrep.
                    if (verticalSet.Contains(i))
                        horiSrf.Add(breps[i], path);
                    else
                        vertSrf.Add(breps[i], path);
                }
            }

            DataTree<Brep> horiTree = new DataTree<Brep>();
            horiTree.MergeTree(horiSrf);
            horiTree.MergeTree(cornerBrep);
            // MergeTree combines branches that have the same path, so only corners and walls under
            // matching paths end up unioned together.
            DataTree<Brep> resultDT_horizontal = Union(horiTree);

            DataTree<Brep> vertTree = new DataTree<Brep>();
            vertTree.MergeTree(vertSrf);
            // The second pass unions the remaining walls with the first-pass solids, path by path.
            vertTree.MergeTree(resultDT_horizontal);
            DataTree<Brep> resultDT_part1 = Union(vertTree);

            return resultDT_part1;
        }


        /// <summary>
        /// Flattens a tree so that each brep sits alone in a branch numbered from zero in traversal
        /// order. For example, branches holding 2 and 3 breps become {0} to {4}. Empty branches
        /// leave no trace.
        /// </summary>
        internal static DataTree<Brep> Wall_TreeClean(DataTree<Brep> input)
        {
            DataTree<Brep> resultDT = new DataTree<Brep>();
            int newBranchIndex = 0;

            for (int b = 0; b < input.BranchCount; b++)
            {
                var branch = input.Branches[b];

                foreach (Brep brep in branch)
                {
                    GH_Path newPath = new GH_Path(newBranchIndex);
                    resultDT.Add(brep, newPath);
                    newBranchIndex++;
                }
            }

            return resultDT;
        }

        /// <summary>
        /// Sorts polyline vertices into right, acute and obtuse groups by the angle between the
        /// segments to their previous and next vertices. Each group is returned both as bare points
        /// and as the full input tuples, under the input paths. The second tuple item is the vertex
        /// index and the third is the vertex count used for wrap-around.
        /// </summary>
        internal static (DataTree<Point3d>, DataTree<Point3d>, DataTree<Point3d>, DataTree<(Point3d, int, int, Polyline)>, DataTree<(Point3d, int, int, Polyline)>, DataTree<(Point3d, int, int, Polyline)>) IsRightAngle(DataTree<(Point3d, int, int, Polyline)> input)
        {
            DataTree<Point3d> rightAnglePts = new DataTree<Point3d>();
            DataTree<Point3d> acuteAnglePts = new DataTree<Point3d>();
            DataTree<Point3d> obtuseAnglePts = new DataTree<Point3d>();

            DataTree<(Point3d, int, int, Polyline)> rightAngleData = new DataTree<(Point3d, int, int, Polyline)>();
            DataTree<(Point3d, int, int, Polyline)> acuteAngleData = new DataTree<(Point3d, int, int, Polyline)>();
            DataTree<(Point3d, int, int, Polyline)> obtuseAngleData = new DataTree<(Point3d, int, int, Polyline)>();

            for (int b = 0; b < input.BranchCount; b++)
            {
                GH_Path path = input.Paths[b];
                var branchData = input.Branches[b];

                foreach (var tuple in branchData)
                {
                    Point3d pt = tuple.Item1;
                    int ptIndex = tuple.Item2;
                    int totalCount = tuple.Item3;
                    Polyline poly = tuple.Item4;

                    // Neighbours wrap around. For index 0 with a count of 4, the previous vertex
                    // is 3 and the next is 1.
                    int prevIndex = (ptIndex == 0) ? totalCount - 1 : ptIndex - 1;
                    int nextIndex = (ptIndex == totalCount - 1) ? 0 : ptIndex + 1;

                    Vector3d dir1 = poly[prevIndex] - pt;
                    Vector3d dir2 = poly[nextIndex] - pt;
                    dir1.Unitize(); dir2.Unitize();

                    // 计算两个方向向量的夹角（角度制）
                    double angle = Vector3d.VectorAngle(dir1, dir2) * (180.0 / Math.PI);

                    // The band is measured in degrees, not in model tolerance. Angles from 88 to
                    // 92 count as right, below 88 as acute, and anything above 92 as obtuse.
                    double tolerance = 2;
                    if ((angle >= 90 - tolerance) && (angle <= 90 + tolerance))
                    {
                        rightAnglePts.Add(pt, path);
                        rightAngleData.Add((pt, ptIndex, totalCount, poly), path);
                    }
                    else if (angle < 90 - tolerance)
                    {
                        acuteAnglePts.Add(pt, path);
                        acuteAngleData.Add((pt, ptIndex, totalCount, poly), path);
                    }
                    else
                    {
                        obtuseAnglePts.Add(pt, path);
                        obtuseAngleData.Add((pt, ptIndex, totalCount, poly), path);
                    }
                }
            }

            return (rightAnglePts, acuteAnglePts, obtuseAnglePts, rightAngleData, acuteAngleData, obtuseAngleData);
        }

        /// <summary>
        /// Returns, per path, the closest outline points found for the right-angle start points,
        /// and the cut-line segments whose length matches the wall material thickness. Both results
        /// come from the cut curves that other shared methods build from the start point data, the
        /// outlines and the surfaces.
        /// </summary>
        internal static (DataTree<Point3d>, DataTree<Curve> SortedCutCurve) CutLines_right(DataTree<(Point3d, int, int, Polyline)> StartPt_info,DataTree<Curve> outline,DataTree<Brep> srf,DataTree<Point3d> StartPt,double wall_material_thickness )
        {
            List<(GH_Path, Point3d, Point3d)> closestInfo =ClosestPtOnPoly(StartPt_info, outline);
            DataTree<Point3d> newStartPt = new DataTree<Point3d>();
            foreach(var (path, pt, closestPt) in closestInfo)
            {
                newStartPt.Add(closestPt, path);
            }

            // Only the curve list of each tuple is kept. The integer is dropped before the curves
            // are judged against StartPt.
            DataTree<(int, List<Curve>)> tempCrvTree1 = Cutlines_new(StartPt_info, closestInfo,srf);
            DataTree<List<Curve>> tempCrvTree2 = new DataTree<List<Curve>>();
            foreach (GH_Path path in tempCrvTree1.Paths)
            {
                var list = tempCrvTree1.Branch(path);
                foreach (var tuple in list)
                {
                    tempCrvTree2.Add(tuple.Item2,path);
                }
            }
            // Curves are judged, deduplicated and then joined in that order, so the joining below
            // sees only unique cut pieces.
            DataTree<Curve> resultCuts = JoinCrv(DelDupCrv(JudgeCutlines_right(tempCrvTree2, StartPt)));
            DataTree<Curve> delcurves = new DataTree<Curve>();
            // 修复闭合但被误判为 5 段的曲线
            foreach (GH_Path path in resultCuts.Paths)
            {
                List<Curve> branch = resultCuts.Branch(path);
                foreach (var crv in branch)
                {
                    if (crv == null) continue;
                    if (crv.IsClosed && crv.TryGetPolyline(out var poly))
                    {
                        // A closed polyline with five vertices has four sides. It is replaced by
                        // sides 0-1 and 2-3, the two opposite sides, and the other pair is
                        // discarded.
                        if (poly.Count == 5)//有3条是连续的
                        {
                            delcurves.Add(new Line(poly[0], poly[1]).ToNurbsCurve(), path);
                            delcurves.Add(new Line(poly[2], poly[3]).ToNurbsCurve(), path);
                        }
                        else
                            delcurves.Add(crv, path);
                    }
                    else
                    {
                        delcurves.Add(crv, path);
                    }
                }
            }
            DataTree<Curve> TheSameAsMaterialThickness = new DataTree<Curve>();

            foreach (GH_Path path in delcurves.Paths)
            {
                List<Curve> branch = delcurves.Branch(path);
                foreach (Curve crv in branch)
                {
                    // Each remaining curve is split into its straight segments when it has a
                    // polyline form.
                    crv.TryGetPolyline(out Polyline pl);
                    if (pl != null)
                    {
                        for (int i = 0; i < pl.SegmentCount; i++)
                        {
                            Line seg = pl.SegmentAt(i);
                            // Only segments whose length is within Tol() of the wall thickness are
                            // returned, so cut pieces that run along a wall are left out.
                            if (Math.Abs(seg.Length - wall_material_thickness) < Tol())
                            {
                                TheSameAsMaterialThickness.Add(seg.ToNurbsCurve(), path);
                            }
                        }
                    }
                }
            }
            return (newStartPt, TheSameAsMaterialThickness);
        }

        /// <summary>
        /// Merges the outer and inner curves into one tree, derives points, point data and breps
        /// from it, and builds the guide cut data for the acute corners from those results. The
        /// acute point tree passes through unchanged as the second result.
        /// </summary>
        internal static (DataTree<(int, Curve)> guideCrv, DataTree<Point3d>, DataTree<Point3d>) BaseCut_acute(DataTree<Curve> Out, DataTree<Curve> In, DataTree<Point3d> acute, DataTree<(Point3d, int, int, Polyline)> actue_info)
        {
            DataTree<Curve> AllCrv = new DataTree<Curve>();
            AllCrv.MergeTree(Out);
            AllCrv.MergeTree(In);
            // Out is merged before In, so when both share a path their curves sit in one branch
            // with the outer curves first.
            var (points, ptData) = EveryPt(AllCrv);
            DataTree<Point3d> allpt = points;
            DataTree<Brep> breps = LineToBrep(AllCrv);
            DataTree<(int, Curve)> BasePt_info = MadeCutWithPts_info(actue_info, ptData, breps);
            // allpt holds the points derived from both the outer and inner curves, not only the
            // acute ones.
            return (BasePt_info, acute, allpt);
        }
    }
}
