/*
 * Finds, for each closed polyline in elseCrv, the segments that coincide with a cut line on the
 * same tree path, and from each such segment draws connector lines across the outline. For every
 * matched segment it tests both endpoints and the midpoint against the outline's non-adjacent
 * segments. An endpoint yields a connector only if that connector is perpendicular to the segment
 * adjoining it, and the midpoint yields a line to the nearest far point. Connectors that cross
 * each other in their interiors are thinned, keeping the shorter one. If the first pass adds
 * nothing, a second pass admits nearer segments; if still nothing is produced, or no segment
 * matched, the outline is handed to IsSquareLike instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Geometry.Delaunay;
using Grasshopper.Kernel.Geometry.SpatialTrees;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Collections;

namespace CyneDor
{
    internal static partial class SharedMethods
    {
        /// <summary>
        /// Returns, in order, the thinned endpoint connectors, the midpoint lines, the midpoints
        /// (added together with the midpoint lines, so they pair one for one within each path), and
        /// the curves IsSquareLike gave back. Curves that are not polylines produce nothing. A path
        /// missing from CutLines is treated as having no cut lines, so every polyline on it goes
        /// straight to the IsSquareLike check.
        /// </summary>
        internal static (DataTree<Curve>, DataTree<Curve>, DataTree<Point3d>, DataTree<Curve>) Divide_elseCrv(DataTree<Curve> elseCrv, DataTree<Curve> CutLines)
        {
            DataTree<Curve> moveLines = new DataTree<Curve>();
            // Endpoint connectors. Its DataCount is read before and after each curve to tell what
            // that curve added, so a curve's entries must sit at the tail of its branch while that
            // curve is processed.
            DataTree<Curve> crvWithoutAddCutLine = new DataTree<Curve>();
            DataTree<Point3d> midPoints = new DataTree<Point3d>(); // 与equalCurvesTree对应的中点的树
            DataTree<Curve> equalCurvesTree = new DataTree<Curve>();

            foreach (GH_Path path in elseCrv.Paths)
            {
                // A path absent from CutLines gets an empty list, so matchIndices stays empty for
                // its curves.
                List<Curve> cutLines = CutLines.PathExists(path) ? CutLines.Branch(path) : new List<Curve>();

                foreach (Curve curve in elseCrv.Branch(path))
                {
                    Polyline pl;
                    // Only curves that convert to a polyline are processed; others are skipped and
                    // appear in no output.
                    if (curve.TryGetPolyline(out pl))
                    {
                        List<Line> lines = new List<Line>();
                        // A closed polyline repeats its first point at the end, so Count - 1
                        // segments cover the loop. Later index arithmetic modulo lines.Count
                        // treats the last and first segments as neighbours.
                        for (int i = 0; i < pl.Count - 1; i++)
                        {
                            lines.Add(new Line(pl[i], pl[i + 1]));
                        }

                        List<int> matchIndices = new List<int>();
                        for (int i = 0; i < lines.Count; i++)
                        {
                            Line line = lines[i];
                            foreach (Curve cutLine in cutLines)
                            {
                                // A segment matches a cut line when their lengths agree within
                                // Tol() and their endpoints coincide in either direction. The
                                // length test is a cheap filter run before the endpoint checks.
                                if (Math.Abs(cutLine.GetLength() - line.Length) <= Tol())
                                {
                                    Point3d lineMid = line.From;
                                    // Same-direction check: From on the cut line's start and To on
                                    // its end. If From matches but To does not, control falls
                                    // through to the reversed check below.
                                    if (lineMid.DistanceTo(cutLine.PointAtStart) < Tol())
                                    {
                                        lineMid = line.To;
                                        if (lineMid.DistanceTo(cutLine.PointAtEnd) < Tol())
                                        {
                                            matchIndices.Add(i);
                                            // break stops at the first matching cut line, so each
                                            // segment index is recorded at most once.
                                            break;
                                        }
                                    }
                                    lineMid = line.From;
                                    if (lineMid.DistanceTo(cutLine.PointAtEnd) < Tol())
                                    {
                                        lineMid = line.To;
                                        if (lineMid.DistanceTo(cutLine.PointAtStart) < Tol())
                                        {
                                            matchIndices.Add(i);
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // Counts taken before this curve's passes. Comparing against them later
                        // shows whether this curve produced any connector or midpoint line.
                        int moveLinesCountBefore = crvWithoutAddCutLine.DataCount;
                        int equalCurvesCountBefore = equalCurvesTree.DataCount;

                        if (matchIndices.Count > 0)
                        {
                            for (int idx = 0; idx < matchIndices.Count; idx++)
                            {
                                int index = matchIndices[idx];
                                Line line = lines[index];
                                Point3d mid = line.PointAt(0.5);
                                // The midpoint is tested last, after both endpoints.
                                Point3d[] pointsToTest = new Point3d[] { line.From, line.To, mid };
                                bool foundPerpendicularIntersection = false;
                                Line perpendicularLine = new Line();
                                bool foundIntersectionWithMid = false;

                                foreach (Point3d pt in pointsToTest)
                                {
                                    List<(double, Point3d)> distancesList = new List<(double, Point3d)>();
                                    for (int j = 0; j < lines.Count; j++)
                                    {
                                        // Cyclic index distance, counted around the loop both
                                        // ways. With 8 segments and index 0, j = 7 gives min(7, 1)
                                        // = 1 and j = 2 gives 2, so both are excluded. j = 3 gives
                                        // min(3, 5) = 3 and is tested. The matched segment and two
                                        // segments on each side are therefore never targets.
                                        if (Math.Min(Math.Abs(j - index), lines.Count - Math.Abs(j - index)) > 2)
                                        {
                                            Line otherLine = lines[j];
                                            // ClosestParameter works on the infinite line.
                                            // Clamping to 0..1 keeps the target on the finite
                                            // segment; for example, a parameter of 1.4 becomes
                                            // 1.0, the segment's To point.
                                            double param = Math.Max(0.0, Math.Min(1.0, otherLine.ClosestParameter(pt)));
                                            Point3d closestPt = otherLine.PointAt(param);
                                            double distance = pt.DistanceTo(closestPt);
                                            // Targets within Tol() of the test point are dropped,
                                            // so no zero-length connector is built.
                                            if (distance > Tol())
                                            {
                                                distancesList.Add((distance, closestPt));
                                            }
                                        }
                                    }

                                    // Sorted by distance so the nearest target is tried first.
                                    distancesList.Sort((a, b) => a.Item1.CompareTo(b.Item1));

                                    // The midpoint takes the nearest target with no angle test,
                                    // and that line becomes the candidate midpoint line.
                                    if (pt.DistanceTo(mid) < Tol())
                                    {
                                        if (distancesList.Count > 0)
                                        {
                                            perpendicularLine = new Line(pt, distancesList[0].Item2);
                                            foundIntersectionWithMid = true;
                                        }
                                    }
                                    else
                                    {
                                        List<Line> neighborLines = new List<Line>();
                                        // From shares its vertex with the previous segment and To
                                        // with the next. The modulo wraps index 0 back to the last
                                        // segment.
                                        if (pt.DistanceTo(line.From) < Tol())
                                        {
                                            neighborLines.Add(lines[(index - 1 + lines.Count) % lines.Count]);
                                        }
                                        else
                                        {
                                            neighborLines.Add(lines[(index + 1) % lines.Count]);
                                        }

                                        // Targets are tried nearest first. The first one whose
                                        // direction is perpendicular to the adjoining segment
                                        // (absolute dot product of unit vectors below Tol()) is
                                        // accepted, and farther ones are not considered.
                                        foreach (var (_, closestPt) in distancesList)
                                        {
                                            Line candidateLine = new Line(pt, closestPt);
                                            Vector3d candidateDir = candidateLine.Direction;
                                            candidateDir.Unitize();

                                            bool isAlignedWithNeighbor = false;
                                            foreach (Line neighborLine in neighborLines)
                                            {
                                                Vector3d neighborDir = neighborLine.Direction;
                                                neighborDir.Unitize();
                                                if (Math.Abs(Vector3d.Multiply(candidateDir, neighborDir)) < Tol())
                                                {
                                                    isAlignedWithNeighbor = true;
                                                    break;
                                                }
                                            }

                                            if (isAlignedWithNeighbor)
                                            {
                                                // Each endpoint adds at most one connector, so a
                                                // matched segment adds zero, one or two.
                                                crvWithoutAddCutLine.Add(candidateLine.ToNurbsCurve(), path);
                                                foundPerpendicularIntersection = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                // 垂直线必须与其他线垂直且不偏移太多
                                if (foundPerpendicularIntersection && foundIntersectionWithMid)
                                {
                                    // The midpoint line is stored only when at least one endpoint
                                    // connector of this segment was also found; otherwise both it
                                    // and mid are discarded.
                                    equalCurvesTree.Add(perpendicularLine.ToNurbsCurve(), path); // 添加中点垂线到树中
                                    midPoints.Add(mid, path); // 添加对应的中点到树中
                                }

                                // Thinning runs after every matched segment over everything this
                                // curve has added so far. Connectors from earlier segments of the
                                // same curve are therefore rechecked each time.
                                if (crvWithoutAddCutLine.DataCount > moveLinesCountBefore)
                                {
                                    // All curves added since this curve began lie at the tail of
                                    // this path's branch. Example: the branch holds 5 curves and
                                    // DataCount rose from 7 to 9, so Skip(5 - 2) keeps the last
                                    // two.
                                    List<Curve> addedCurves = crvWithoutAddCutLine.Branch(path).Skip(crvWithoutAddCutLine.Branch(path).Count - (crvWithoutAddCutLine.DataCount - moveLinesCountBefore)).ToList();
                                    List<int> indicesToRemove = new List<int>();

                                    for (int i = 0; i < addedCurves.Count; i++)
                                    {
                                        for (int j = i + 1; j < addedCurves.Count; j++)
                                        {
                                            CurveIntersections intersections = Intersection.CurveCurve(addedCurves[i], addedCurves[j], Tol(), Tol());
                                            if (intersections != null && intersections.Count > 0)
                                            {
                                                bool isIntersectionInMiddle = false;
                                                foreach (var ev in intersections)
                                                {
                                                    Point3d intersectionPoint = ev.PointA;

                                                    // A crossing counts only if it lies away from the
                                                    // endpoints of both curves. Connectors meeting end
                                                    // to end, or one ending on the other, are left
                                                    // alone.
                                                    bool isIntersectionWithCurveI = intersectionPoint.DistanceTo(addedCurves[i].PointAtStart) < Tol() || intersectionPoint.DistanceTo(addedCurves[i].PointAtEnd) < Tol();
                                                    bool isIntersectionWithCurveJ = intersectionPoint.DistanceTo(addedCurves[j].PointAtStart) < Tol() || intersectionPoint.DistanceTo(addedCurves[j].PointAtEnd) < Tol();

                                                    if (!isIntersectionWithCurveI && !isIntersectionWithCurveJ)
                                                    {
                                                        isIntersectionInMiddle = true;
                                                        break;
                                                    }
                                                }

                                                if (isIntersectionInMiddle)
                                                {
                                                    double lengthI = addedCurves[i].GetLength();
                                                    double lengthJ = addedCurves[j].GetLength();
                                                    // Of a crossing pair the longer one is marked; with
                                                    // equal lengths the later one, j, is marked.
                                                    // Example: lengths 3 and 5 mark the curve of length
                                                    // 5.
                                                    indicesToRemove.Add(lengthI > lengthJ ? i : j);
                                                }
                                            }
                                        }
                                    }

                                    // A curve crossing several others may be marked more than
                                    // once.
                                    indicesToRemove = indicesToRemove.Distinct().ToList();

                                    // This list collects the curves that survive, not the ones
                                    // removed.
                                    List<Curve> addedCurvesToDelete = new List<Curve>();
                                    for (int i = 0; i < addedCurves.Count; i++)
                                    {
                                        if (!indicesToRemove.Contains(i))
                                        {
                                            addedCurvesToDelete.Add(addedCurves[i]);
                                        }
                                    }

                                    List<Curve> branchCurves = crvWithoutAddCutLine.Branch(path);
                                    // Cuts the added tail off the branch list and appends the
                                    // survivors back. Unmarked curves keep their order, and curves
                                    // from earlier polylines on the path are untouched.
                                    int removeIndex = branchCurves.Count - addedCurves.Count;
                                    branchCurves.RemoveRange(removeIndex, addedCurves.Count);

                                    foreach (Curve curve3 in addedCurvesToDelete)
                                    {
                                        crvWithoutAddCutLine.Add(curve3, path);
                                    }
                                }
                            }
                        }

                        // 上面循环没有添加垂线时，放宽与相邻线段的间隔再试一次
                        if (matchIndices.Count > 0 && crvWithoutAddCutLine.DataCount == moveLinesCountBefore)
                        {
                            // Second pass. It runs only when the first pass left no endpoint
                            // connector for this curve. It differs in admitting segments two steps
                            // away, and in thinning only when a midpoint line is also accepted.
                            for (int idx = 0; idx < matchIndices.Count; idx++)
                            {
                                int index = matchIndices[idx];
                                Line line = lines[index];
                                Point3d mid = line.PointAt(0.5);
                                Point3d[] pointsToTest = new Point3d[] { line.From, line.To, mid };
                                bool foundPerpendicularIntersection = false;
                                Line perpendicularLine = new Line();
                                bool foundIntersectionWithMid = false;

                                foreach (Point3d pt in pointsToTest)
                                {
                                    List<(double, Point3d)> distancesList = new List<(double, Point3d)>();
                                    for (int j = 0; j < lines.Count; j++)
                                    {
                                        // Only the segment itself and its immediate neighbours are
                                        // excluded here. With 8 segments and index 0, j = 2
                                        // (distance 2) and j = 6 (distance 2) now become targets.
                                        if (Math.Min(Math.Abs(j - index), lines.Count - Math.Abs(j - index)) > 1)
                                        {
                                            Line otherLine = lines[j];
                                            double param = Math.Max(0.0, Math.Min(1.0, otherLine.ClosestParameter(pt)));
                                            Point3d closestPt = otherLine.PointAt(param);
                                            double distance = pt.DistanceTo(closestPt);
                                            if (distance > Tol())
                                            {
                                                distancesList.Add((distance, closestPt));
                                            }
                                        }
                                    }

                                    distancesList.Sort((a, b) => a.Item1.CompareTo(b.Item1));

                                    if (pt.DistanceTo(mid) < Tol())
                                    {
                                        if (distancesList.Count > 0)
                                        {
                                            perpendicularLine = new Line(pt, distancesList[0].Item2);
                                            foundIntersectionWithMid = true;
                                        }
                                    }
                                    else
                                    {
                                        List<Line> neighborLines = new List<Line>();
                                        if (pt.DistanceTo(line.From) < Tol())
                                        {
                                            neighborLines.Add(lines[(index - 1 + lines.Count) % lines.Count]);
                                        }
                                        else
                                        {
                                            neighborLines.Add(lines[(index + 1) % lines.Count]);
                                        }

                                        foreach (var (_, closestPt) in distancesList)
                                        {
                                            Line candidateLine = new Line(pt, closestPt);
                                            Vector3d candidateDir = candidateLine.Direction;
                                            candidateDir.Unitize();

                                            bool isAlignedWithNeighbor = false;
                                            foreach (Line neighborLine in neighborLines)
                                            {
                                                Vector3d neighborDir = neighborLine.Direction;
                                                neighborDir.Unitize();
                                                if (Math.Abs(Vector3d.Multiply(candidateDir, neighborDir)) < Tol())
                                                {
                                                    isAlignedWithNeighbor = true;
                                                    break;
                                                }
                                            }

                                            if (isAlignedWithNeighbor)
                                            {
                                                crvWithoutAddCutLine.Add(candidateLine.ToNurbsCurve(), path);
                                                foundPerpendicularIntersection = true;
                                                break;
                                            }
                                        }
                                    }
                                }

                                // Thinning is nested under this condition, so endpoint connectors
                                // added here without a midpoint line are kept as they are.
                                if (foundPerpendicularIntersection && foundIntersectionWithMid)
                                {
                                    equalCurvesTree.Add(perpendicularLine.ToNurbsCurve(), path);
                                    midPoints.Add(mid, path);

                                    if (crvWithoutAddCutLine.DataCount > moveLinesCountBefore)
                                    {
                                        // Same tail arithmetic as in the first pass: only curves
                                        // added for this polyline are read back.
                                        List<Curve> addedCurves = crvWithoutAddCutLine.Branch(path).Skip(crvWithoutAddCutLine.Branch(path).Count - (crvWithoutAddCutLine.DataCount - moveLinesCountBefore)).ToList();
                                        List<int> indicesToRemove = new List<int>();

                                        for (int i = 0; i < addedCurves.Count; i++)
                                        {
                                            for (int j = i + 1; j < addedCurves.Count; j++)
                                            {
                                                CurveIntersections intersections = Intersection.CurveCurve(addedCurves[i], addedCurves[j], Tol(), Tol());
                                                if (intersections != null && intersections.Count > 0)
                                                {
                                                    bool isIntersectionInMiddle = false;
                                                    foreach (var ev in intersections)
                                                    {
                                                        Point3d intersectionPoint = ev.PointA;

                                                        bool isIntersectionWithCurveI = intersectionPoint.DistanceTo(addedCurves[i].PointAtStart) < Tol() || intersectionPoint.DistanceTo(addedCurves[i].PointAtEnd) < Tol();
                                                        bool isIntersectionWithCurveJ = intersectionPoint.DistanceTo(addedCurves[j].PointAtStart) < Tol() || intersectionPoint.DistanceTo(addedCurves[j].PointAtEnd) < Tol();

                                                        if (!isIntersectionWithCurveI && !isIntersectionWithCurveJ)
                                                        {
                                                            isIntersectionInMiddle = true;
                                                            break;
                                                        }
                                                    }

                                                    if (isIntersectionInMiddle)
                                                    {
                                                        double lengthI = addedCurves[i].GetLength();
                                                        double lengthJ = addedCurves[j].GetLength();
                                                        indicesToRemove.Add(lengthI > lengthJ ? i : j);
                                                    }
                                                }
                                            }
                                        }

                                        indicesToRemove = indicesToRemove.Distinct().ToList();

                                        List<Curve> keptCurves = new List<Curve>();
                                        for (int i = 0; i < addedCurves.Count; i++)
                                        {
                                            if (!indicesToRemove.Contains(i))
                                            {
                                                keptCurves.Add(addedCurves[i]);
                                            }
                                        }

                                        List<Curve> branchCurves = crvWithoutAddCutLine.Branch(path);
                                        int removeIndex = branchCurves.Count - addedCurves.Count;
                                        branchCurves.RemoveRange(removeIndex, addedCurves.Count);

                                        foreach (Curve keptCurve in keptCurves)
                                        {
                                            crvWithoutAddCutLine.Add(keptCurve, path);
                                        }
                                    }
                                }
                            }
                        }

                        // 如果没有匹配的线或者上面循环没有添加垂线，则检查是否为正方形
                        if ((matchIndices.Count == 0 ||
                        (crvWithoutAddCutLine.DataCount == moveLinesCountBefore &&
                                     equalCurvesTree.DataCount == equalCurvesCountBefore)) &&
                            IsSquareLike(pl, out Curve outCurve))
                        {
                            // Reached when nothing matched, or when neither pass left an endpoint
                            // connector and no midpoint line was stored for this curve. The
                            // polyline is passed to IsSquareLike, and only the curve it returns is
                            // kept.
                            moveLines.Add(outCurve, path);
                        }
                    }
                }
            }

            return (crvWithoutAddCutLine, equalCurvesTree, midPoints, moveLines);
        }


    }
}
