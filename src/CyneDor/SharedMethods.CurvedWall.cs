/*
 * Turns wall geometry held in Grasshopper data trees into curves and surfaces for curved walls,
 * and keeps every result on the branch path of its input so that later steps can pair branches by
 * path. LineLookLikeCrv splits branch outlines at sharp corners and sorts the pieces into straight
 * and curved. CleanedCrv then decides, per path, whether the curved pieces count as straight, and
 * keeps only paths whose joined outline passes IsSquareLike. MiddleCrv builds a centre line
 * between the two longest curves of each branch; DivideCrvConcaveConvex projects that line onto
 * surfaces to split them, and SelectVaildSrf keeps the pieces whose edges match a reference curve.
 * CutBrep subtracts cutters branch by branch, and ConnectIntersection draws short lines between
 * points where the outlines of different breps meet.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using AreaMassProperties = Rhino.Geometry.AreaMassProperties;
using Brep = Rhino.Geometry.Brep;
using Curve = Rhino.Geometry.Curve;
using Intersection = Rhino.Geometry.Intersect.Intersection;
using Line = Rhino.Geometry.Line;
using MessageBox = System.Windows.MessageBox;
using Plane = Rhino.Geometry.Plane;
using Point3d = Rhino.Geometry.Point3d;

namespace CyneDor
{
    internal static partial class SharedMethods
    {
        #region ShowAll
        /// <summary>
        /// Splits each branch's curves at corners that turn by 10 degrees or more, then sorts the
        /// pieces by straightness. The first tree returned holds the non-linear pieces and the
        /// second holds the linear ones, both keyed by the input paths.
        /// </summary>
        internal static (DataTree<Curve> outPut_LookLike, DataTree<Curve> outPut_NotLookLike)

            LineLookLikeCrv(DataTree<Brep> input)
        {
            var curves = BrepToLine(input);

            var cornerPtsByPath = new DataTree<Point3d>();
            // The turn is measured between 5-unit chords, not tangents, so a smooth arc meeting a
            // line does not count as a corner.
            double angleTol = Rhino.RhinoMath.ToRadians(10);
            double lengthTol = 5;
            for (int i = 0; i < curves.BranchCount; i++)
            {
                var path = curves.Path(i);
                // The branch is joined first so that junctions between separate curves are tested.
                // Corner points are collected per path, not per curve.
                var joined = Curve.JoinCurves(curves.Branch(i), Tol());
                foreach (var curve in joined)
                {
                    if (curve == null) continue;
                    Curve[] segments = curve.DuplicateSegments();
                    int count = segments.Length;
                    // A joined curve with a single segment has no junction to test.
                    if (count < 2) continue;

                    bool isClosed = curve.IsClosed;
                    for (int j = 0; j < count; j++)
                    {
                        // An open curve's last segment has no successor. On a closed curve the
                        // modulo wraps around, so the junction between the last and first segments
                        // is tested too.
                        if (!isClosed && j == count - 1) continue;
                        Curve seg1 = segments[j];
                        Curve seg2 = segments[(j + 1) % count];

                        Point3d P = seg1.PointAtEnd;
                        // A lies 5 units back along seg1 from P and B lies 5 units into seg2. A
                        // segment shorter than 5 is used whole, because the helpers clamp the
                        // length.
                        var A = PtAtLengthFromEnd(seg1, lengthTol);
                        var B = PtAtLengthFromStart(seg2, lengthTol);
                        if (A == Point3d.Unset || B == Point3d.Unset) continue;

                        Vector3d v1 = P - A;
                        Vector3d v2 = B - P;

                        double angle = Vector3d.VectorAngle(v1, v2);
                        // Example: two perpendicular lines give 90 degrees, which is a corner. For
                        // an arc of radius 20 meeting a line at a tangent, the 5-unit chord is off
                        // the tangent by 5/(2*20) = 0.125 rad, about 7.2 degrees, so it is not a
                        // corner; radius 10 gives about 14.3 degrees, which is.
                        if (angle >= angleTol)
                        {
                            
                            cornerPtsByPath.Add(P, path);
                        }
                    }
                }
            }


            var crvProcessed = new DataTree<Curve>();
            for (int i = 0; i < curves.BranchCount; i++)
            {
                var path = curves.Path(i);
                // A branch with no corners gets an empty list, so its curves pass through unsplit.
                var cornerPts = cornerPtsByPath.PathExists(path)
                    ? cornerPtsByPath.Branch(path)
                    : new List<Point3d>();

                foreach (var crv in curves.Branch(i))
                {
                    if (crv == null) continue;
                    if (cornerPts.Count == 0)
                    {
                        crvProcessed.Add(crv, path);
                        continue;
                    }

                    // ClosestPoint 참수들 구합니다.
                    var parameters = new List<double>();
                    foreach (var pt in cornerPts)
                    {
                        // Tol() is used as the maximum distance, so only corners lying on this
                        // curve give parameters. Corners found on other curves of the same branch
                        // are ignored.
                        if (crv.ClosestPoint(pt, out double t, Tol()))
                        {
                            parameters.Add(t);
                        }
                    }
                    // Split takes the parameters in ascending order.
                    parameters.Sort();

                    var pieces = crv.Split(parameters);
                    // If the split gives nothing, the whole curve is kept so that no geometry is
                    // lost.
                    if (pieces == null || pieces.Length == 0)
                    {
                        crvProcessed.Add(crv, path);
                        continue;
                    }

                    foreach (var piece in pieces)
                    {
                        if (piece == null) continue;
                        crvProcessed.Add(piece, path);
                    }
                }
            }

            var crvOut = new DataTree<Curve>();
            var lineOut = new DataTree<Curve>();
            for (int i = 0; i < crvProcessed.BranchCount; i++)
            {
                var path = crvProcessed.Path(i);
                foreach (var crv in crvProcessed.Branch(i))
                {
                    if (crv == null) continue;
                    // The same Tol() decides straightness, so a piece is linear only if it stays
                    // within that tolerance of a straight line.
                    if (crv.IsLinear(Tol()))
                        lineOut.Add(crv, path);
                    else
                        crvOut.Add(crv, path);
                }
            }

            return (crvOut, lineOut);
        }

        /// <summary>
        /// Returns the point at arc length `length` back from the curve's end, found through
        /// LengthParameter. If the curve is shorter than that, the clamp gives its start point, and
        /// a failed lookup gives Point3d.Unset, which the caller skips.
        /// </summary>
        private static Point3d PtAtLengthFromEnd(Curve c, double length)
        {
            double totalLength = c.GetLength();
            double L = Math.Min(length, totalLength);
            if (!c.LengthParameter(totalLength - L, out double tMax))
                return Point3d.Unset;
            return c.PointAt(tMax);
        }

        /// <summary>
        /// Mirror of PtAtLengthFromEnd, measured forward from the start. On a short curve it
        /// returns the end point.
        /// </summary>
        private static Point3d PtAtLengthFromStart(Curve c, double length)
        {
            double totalLength = c.GetLength();
            double L = Math.Min(length, totalLength);
            if (!c.LengthParameter(L, out double tMax))
                return Point3d.Unset;
            return c.PointAt(tMax);
        }






        /// <summary>
        /// Marks the paths whose curved pieces should be treated as straight, builds a square-like
        /// outline per path, and filters the input breps and curves down to the unmarked paths.
        /// </summary>
        internal static (DataTree<Brep> filteredBrep, DataTree<Curve> filteredOnlyCurve, DataTree<Curve> filteredCurve, DataTree<Curve> filteredFourSquare)
            CleanedCrv(DataTree<Brep> Crvsrf, DataTree<Curve> onlycrv, DataTree<Curve> line)
        {
            DataTree<int> DiscretCrv = new DataTree<int>();
            // Only paths in the line tree can be marked. A Crvsrf path with no line branch is
            // never marked and always passes the filter below.
            foreach (var path in line.Paths)
            {
                var groupA = onlycrv.PathExists(path) ? onlycrv.Branch(path) : new List<Curve>();
                var groupB = line.Branch(path);
                // Despite the name, this is also true when the branch holds exactly one curve.
                bool groupAEmpty = groupA.Count < 2;
                double sumGroupA = groupA.Sum(c => c.GetLength());
                double sumGroupB = groupB.Sum(c => c.GetLength());
                bool lengthCondition = sumGroupA < sumGroupB;

                // Example: lines totalling 800 with curved pieces totalling 300 mark the path;
                // curved pieces totalling 900 do not.
                if (groupAEmpty || lengthCondition)
                {
                    // The value stored is the path's own last index. The later Contains(pathIndex)
                    // recomputes that same value, so the check amounts to "this path is marked".
                    DiscretCrv.Add(path.Indices[path.Indices.Length - 1], path);
                }
            }

            var pathIndexLookup = new DataTree<Curve>();
            var fourLinesTree = new DataTree<Curve>();

            foreach (var path in line.Paths)
            {
                var l = line.Branch(path);
                var o = onlycrv.PathExists(path) ? onlycrv.Branch(path) : new List<Curve>();
                int pathIndex = path.Indices[path.Indices.Length - 1];

                bool shouldReplace = DiscretCrv.PathExists(path) && DiscretCrv.Branch(path).Contains(pathIndex);

                var mergedCurves = new List<Curve>(l);

                // On a marked path, each curved piece becomes its straight chord, so the joined
                // outline is made only of straight pieces.
                if (shouldReplace)
                {
                    foreach (var c in o)
                    {
                        var line1 = new Line(c.PointAtStart, c.PointAtEnd).ToNurbsCurve();
                        mergedCurves.Add(line1);
                    }
                }
                else
                {
                    mergedCurves.AddRange(o);
                }



                // Only the first joined curve is used. If a branch joins into several loops, the
                // others are ignored.
                var joinedCurves = Curve.JoinCurves(mergedCurves.ToArray(), Tol());
                if (joinedCurves != null && joinedCurves.Length > 0)
                {
                    Curve curve;
                    if (CleanOutlineCurve(joinedCurves[0], out curve) && curve != null)
                    {
                        Polyline polyline;
                        // The bool result isn't checked; only a non-null polyline goes on to
                        // IsSquareLike.
                        curve.TryGetPolyline(out polyline);
                        if (polyline != null)
                        {
                            Curve squareCrv;
                            if (IsSquareLike(polyline, out squareCrv))
                            {
                                // Both trees are filled together, so their paths stay paired.
                                fourLinesTree.Add(squareCrv, path);
                                pathIndexLookup.Add(curve, path);
                            }
                        }
                    }
                }
            }

            var pathIndexToBreps = new DataTree<Brep>();
            var pathIndexToOnlyCrv = new DataTree<Curve>();
            var pathIndexToLine = new DataTree<Curve>();

            // Unmarked paths keep their breps and curved pieces. Marked paths are left out of the
            // first two outputs.
            foreach (var path in Crvsrf.Paths)
            {
                int pathIndex = path.Indices[path.Indices.Length - 1];
                bool isDiscret = DiscretCrv.PathExists(path) && DiscretCrv.Branch(path).Contains(pathIndex);
                if (!isDiscret)
                {
                    foreach (var branch in Crvsrf.Branch(path))
                    {
                        pathIndexToBreps.Add(branch, path);
                    }
                    if (onlycrv.PathExists(path))
                    {
                        foreach (var c in onlycrv.Branch(path))
                        {
                            pathIndexToOnlyCrv.Add(c, path);
                        }
                    }


                    if (line.PathExists(path))
                    {
                        foreach (var c in line.Branch(path))
                        {
                            pathIndexToLine.Add(c, path);
                        }
                    }
                }
            }

            return (pathIndexToBreps, pathIndexToOnlyCrv, pathIndexLookup, fourLinesTree);
        }


        /// <summary>
        /// Builds one centre curve per branch, lying halfway between the branch's two longest
        /// curves.
        /// </summary>
        internal static DataTree<Curve> MiddleCrv(DataTree<Curve> cleanedCrv)
        {
            DataTree<Curve> middlecrv = new DataTree<Curve>();
            for (int i = 0; i < cleanedCrv.BranchCount; i++)
            {
                GH_Path path = cleanedCrv.Path(i);

                // Nulls are dropped before sorting, and branches with fewer than two curves are
                // skipped.
                List<Curve> curves = cleanedCrv.Branch(i)
                    .Where(c => c != null)
                    .OrderByDescending(c => c.GetLength())
                    .Take(2)
                    .ToList();
                if (curves.Count < 2) continue;

                Curve curveA = curves[0];
                // The reference point sits halfway along the second-longest curve. The gap between
                // the curves is its distance to the longest curve.
                var referencePoint = curves[1].PointAtNormalizedLength(0.5);
                if (!curveA.ClosestPoint(referencePoint, out double tA)) continue;
                var distanceBetweenlines = referencePoint.DistanceTo(curveA.PointAt(tA));
                // Curves that touch or coincide give no gap to halve.
                if (distanceBetweenlines < Tol()) continue;



                // The longest curve is offset by half the gap to both sides in world XY, because
                // which side faces the other curve is not known.
                var offsetsA = curveA.Offset(Plane.WorldXY, distanceBetweenlines / 2.0, Tol(), CurveOffsetCornerStyle.None);
                var offsetsB = curveA.Offset(Plane.WorldXY, -distanceBetweenlines / 2.0, Tol(), CurveOffsetCornerStyle.None);

                Curve middle1 = null;
                Curve middle2 = null;
                var offsetArrays = new[] { offsetsA, offsetsB };
                foreach (var offsetArray in offsetArrays)
                {
                    if (offsetArray == null || offsetArray.Length == 0) continue;

                    // Offset fragments of length 1 or less are dropped.
                    var validOffsets = offsetArray.Where(c => c != null && c.GetLength() > 1.0).ToArray();
                    if (validOffsets.Length == 0) continue;

                    Curve middleCandidate;
                    if (validOffsets.Length == 1)
                    {
                        middleCandidate = validOffsets[0];
                    }
                    else
                    {
                        // When an offset breaks into several pieces, each piece gives 31 points
                        // (30 divisions, ends included). The points are ordered by their closest
                        // parameter on curveA so the pieces merge in order along it, then joined
                        // by a degree-3 interpolation.
                        var dense = new List<Point3d>();
                        foreach (var offsetCrv in validOffsets)
                        {
                            foreach (var t in offsetCrv.DivideByCount(30, true))
                                dense.Add(offsetCrv.PointAt(t));
                        }

                        dense = dense.OrderBy(p => { curveA.ClosestPoint(p, out double tProj); return tProj; }).ToList();
                        middleCandidate = Curve.CreateInterpolatedCurve(dense, 3);
                    }

                    // middle1 comes from the first side that yields a curve and middle2 from the
                    // other.
                    if (middle1 == null) middle1 = middleCandidate;
                    else middle2 = middleCandidate;
                }

                Curve middle;
                if (middle1 == null) middle = middle2;
                else if (middle2 == null) middle = middle1;
                else
                {
                    middle1.ClosestPoint(referencePoint, out double t1);
                    middle2.ClosestPoint(referencePoint, out double t2);
                    double d1 = middle1.PointAt(t1).DistanceTo(referencePoint);
                    double d2 = middle2.PointAt(t2).DistanceTo(referencePoint);
                    // Example: with a gap of 200, the offset toward the second curve lies about
                    // 100 from the reference point and the other about 300, so the inner one is
                    // chosen.
                    middle = d1 <= d2 ? middle1 : middle2;
                }
                if (middle == null) continue;

                // The chosen curve is resampled at 21 points and rebuilt at degree 3. If
                // interpolation returns null, the unsmoothed curve is kept.
                var ptsRaw = middle.DivideByCount(20, true);
                var pts = new List<Point3d>();
                foreach (var t in ptsRaw)
                {
                    pts.Add(middle.PointAt(t));
                }
                middle = Curve.CreateInterpolatedCurve(pts, 3) ?? middle;
                middlecrv.Add(middle, path);

            }
            return middlecrv;
        }

        /// <summary>
        /// Keeps, per path, the surface pieces whose edges match a reference curve, which is the
        /// longest curve of that path's branch.
        /// </summary>
        internal static DataTree<Brep> SelectVaildSrf(DataTree<Brep> divideSrf_crv, DataTree<Curve> cleanedCrv_crv)
        {
            var middleCrv = new DataTree<Curve>();

            foreach (GH_Path path in cleanedCrv_crv.Paths)
            {
                var curves = cleanedCrv_crv.Branch(path);
                if (curves.Count == 1)
                {
                    middleCrv.Add(curves[0], path);
                    continue;
                }
                var mc = curves
                    .OrderByDescending(c => c.GetLength())
                    .First();
                middleCrv.Add(mc, path);
            }

            var outputBreps = new DataTree<Brep>();

            foreach (GH_Path path in divideSrf_crv.Paths)
            {
                // Paths without a reference curve are dropped entirely.
                if (!middleCrv.PathExists(path)) continue;

                var breps = divideSrf_crv.Branch(path);
                // A single brep is kept without any edge test.
                if (breps.Count == 1)
                {
                    outputBreps.Add(breps[0], path);
                    continue;
                }

                var referenceCrv = middleCrv.Branch(path)[0];
                var refEdges = referenceCrv.DuplicateSegments();
                var matchedBreps = new List<Brep>();

                foreach (var brep in breps.Where(b => b != null))
                {
                    var brepEdges = brep.DuplicateEdgeCurves();
                    bool allMatched = true;

                    // A brep is kept only if every segment of the reference curve matches at least
                    // one of its edges, as judged by IsEdgeMatched.
                    foreach (var refEdge in refEdges)
                    {
                        bool found = false;
                        foreach (var brepEdge in brepEdges)
                        {
                            if (IsEdgeMatched(refEdge, brepEdge))
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            allMatched = false;
                            break;
                        }
                    }
                    if (!allMatched) continue;

                    matchedBreps.Add(brep);
                }

                // If no brep matches, the one with the largest area is kept. A failed area
                // computation counts as 0.
                if (matchedBreps.Count == 0)
                {
                    var maxBrep = breps
                        .Where(b => b != null)
                        .OrderByDescending(b => AreaMassProperties.Compute(b)?.Area ?? 0)
                        .FirstOrDefault();
                    if (maxBrep != null)
                        outputBreps.Add(maxBrep, path);
                    continue;
                }

                outputBreps.AddRange(matchedBreps, path);
            }
            return outputBreps;
        }


        /// <summary>
        /// Splits surfaces along the straight chords of the open middle curves and returns the
        /// pieces through LowerBranch.
        /// </summary>
        internal static DataTree<Brep> DivideCrvConcaveConvex(DataTree<Brep> surface, DataTree<Curve> middleCrv)
        {
            var removeClosedCurves = new DataTree<Curve>();
            foreach (GH_Path path in middleCrv.Paths)
            {
                foreach (var crv in middleCrv.Branch(path))
                {
                    // Closed curves are dropped. Each open curve is replaced by the straight line
                    // between its end points.
                    if (!crv.IsClosed)
                    {
                        var startPt = crv.PointAtStart;
                        var endPt = crv.PointAtEnd;
                        var tempCrv = new LineCurve(startPt, endPt);
                        removeClosedCurves.Add(tempCrv, path);
                    }
                }
            }

            // Surface paths are looked up in the tree UpperBranch returns. Surface branches with
            // no matching path there are passed through unsplit.
            var upper = UpperBranch(removeClosedCurves);
            var outputs = new DataTree<Brep>();

            foreach (GH_Path path in surface.Paths)
            {
                var breps = surface.Branch(path);
                if (!upper.PathExists(path))
                {
                    outputs.AddRange(breps, path);
                    continue;
                }

                var projections = upper.Branch(path);
                foreach (var brep in breps)
                {
                    var intersectCurves = new List<Curve>();
                    foreach (var proj in projections)
                    {
                        // Each chord is projected along world Z onto the brep, which turns a plan
                        // line into a cutting curve on the surface.
                        var hits = Curve.ProjectToBrep(proj, brep, Vector3d.ZAxis, Tol());
                        if (hits != null && hits.Length > 0)
                            intersectCurves.AddRange(hits);
                    }

                    if (intersectCurves.Count == 0)
                    {
                        outputs.Add(brep, path);
                        continue;
                    }

                    // All projected curves split the brep at once. A failed or empty split keeps
                    // the brep whole.
                    var split = brep.Split(intersectCurves, Tol());
                    if (split != null && split.Length > 0)
                        outputs.AddRange(split, path);
                    else
                        outputs.Add(brep, path);
                }
            }
            return LowerBranch(outputs);
        }




        /// <summary>
        /// Subtracts, for each wall brep, the whole cutter branch at the same path. Wall branches
        /// with no cutter branch are copied unchanged. Index i drives both Paths and Branches, so
        /// the two stay aligned.
        /// </summary>
        internal static DataTree<Brep> CutBrep(DataTree<Brep> wall, DataTree<Brep> cutter)
        {
            var outputs = new DataTree<Brep>();

            for (int i = 0; i < wall.BranchCount; i++)
            {
                GH_Path path = wall.Paths[i];
                var wallBranch = wall.Branches[i];

                if (!cutter.PathExists(path))
                {
                    outputs.AddRange(wallBranch, path);
                    continue;
                }

                var cutterBranch = cutter.Branch(path);
                for (int j = 0; j < wallBranch.Count; j++)
                {
                    var baseBrep = wallBranch[j];
                    // A null or empty boolean result keeps the original brep, so a failed
                    // difference never removes a wall.
                    var pieces = Brep.CreateBooleanDifference(new List<Brep>() { baseBrep }, cutterBranch, Tol());

                    if (pieces == null || pieces.Length == 0)
                    {
                        outputs.Add(baseBrep, path);
                        continue;
                    }
                    outputs.AddRange(pieces, path);
                }
            }
            return outputs;
        }

        /// <summary>
        /// Draws short connecting lines between intersection points of the outlines of every pair
        /// of breps, and stores each line on both breps' branches.
        /// </summary>
        internal static DataTree<Curve> ConnectIntersection(DataTree<Brep> input)
        {
            var aggregatedBreps = new DataTree<Brep>();
            foreach (var path in input.Paths)
            {
                var branch = input.Branch(path);
                for (int i = 0; i < branch.Count; i++)
                {
                    // Example: the third brep on path {0;1} moves to {0;1;2}, so every brep's
                    // outline gets its own branch.
                    var newPath = path.AppendElement(i);
                    aggregatedBreps.Add(branch[i], newPath);
                }
            }
            var outlines = BrepOutline(aggregatedBreps, false);
            var curves = new DataTree<Curve>();
            double minDistance = 0.1;

            var allPaths = outlines.Paths.ToList();
            // Keyed by the path's string form, so each branch list is looked up without going back
            // to the tree.
            var curvesByPath = new Dictionary<string, List<Curve>>();

            foreach (var path in allPaths)
            {
                curvesByPath[path.ToString()] = outlines.Branch(path).Where(c => c != null).ToList();
            }

            for (int i = 0; i < allPaths.Count; i++)
            {
                var curves1 = curvesByPath[allPaths[i].ToString()];
                // Starting j at i+1 visits each unordered pair of outlines once.
                for (int j = i + 1; j < allPaths.Count; j++)
                {
                    var curves2 = curvesByPath[allPaths[j].ToString()];
                    var allPoints = new List<Point3d>();


                    foreach (var c1 in curves1)
                    {
                        foreach (var c2 in curves2)
                        {
                            var intersections = Intersection.CurveCurve(c1, c2, Tol(), Tol());
                            if (intersections != null)
                            {
                                foreach (var ev in intersections)
                                {
                                    // For an overlap event, only PointA is taken.
                                    allPoints.Add(ev.PointA);
                                }
                            }
                        }
                    }

                    // At least two points are needed to form a line.
                    if (allPoints.Count < 2) continue;

                    var selectedLines = new List<Curve>();
                    for (int k = 0; k < allPoints.Count; k++)
                    {
                        int nearestIdx = -1;
                        double nearestDist = double.MaxValue;
                        for (int m = 0; m < allPoints.Count; m++)
                        {
                            if (m == k) continue;
                            double dist = allPoints[k].DistanceTo(allPoints[m]);
                            // Points within 0.1 are never chosen as partners, so near-duplicate
                            // intersection points don't give zero-length lines. Example: with
                            // points at x = 0, 0.05 and 3, the point at 0 links to the point at 3.
                            if (dist > minDistance && dist < nearestDist)
                            {
                                nearestDist = dist;
                                nearestIdx = m;
                            }
                        }
                        if (nearestIdx >= 0)
                        {
                            var line = new Line(allPoints[k], allPoints[nearestIdx]).ToNurbsCurve();
                            selectedLines.Add(line);
                        }
                    }

                    // Each line goes to both paths. The second branch gets a copy, so the two
                    // branches do not hold the same instance.
                    foreach (var line in selectedLines)
                    {
                        curves.Add(line, allPaths[i]);
                        curves.Add(line.DuplicateCurve(), allPaths[j]);
                    }
                }
            }
            // When two points are each other's nearest partner, the same segment is made twice
            // with reversed direction, before the tree is passed to DelDupCrv.
            curves = DelDupCrv(curves);
            return curves;
        }
        #endregion

    }
}
