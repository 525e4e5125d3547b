#region

using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Grasshopper;
using Grasshopper.Kernel.Data;

#endregion

namespace CyneDor
{
    internal static partial class SharedMethods
    {
        // Cleans up a polyline to a straight-line outline
        internal static bool CleanOutlineCurve(Curve input, out Curve outline)
        {
            /*
            Clean Outline Curve 0.1
            Removes the vertices of a polyline outline that lie on a straight run,
            keeping only the corner points.

            Core logic:
            Read the current vertex together with its previous and next vertex.
            If the incoming and outgoing directions are parallel the vertex is dropped,
            otherwise it is a corner and is kept.
            */
            outline = null;

            if (!input.TryGetPolyline(out Polyline poly))
            {
                return false; // If the curve cannot be converted into a polyline, return false
            }

            int n = poly.Count;

            // Check if the polyline is closed
            bool isClosed = poly[0].DistanceTo(poly[n - 1]) < Tol();

            // For a closed curve, the polyline is in the format [p0, p1, ..., pn-1, p0]
            if (isClosed)
            {
                // Without this, vertex 0 would take the duplicated closing point as its neighbour,
                // which gives a zero-length direction and a wrong corner test.
                n--; // Remove the last duplicated point for easier handling
            }

            // Returns the input polyline unchanged. For a closed one this still includes the
            // repeated closing point, since only n was reduced.
            if (n < 3)
            {
                // If there are fewer than three points, it forms either a line or a segment
                outline = new PolylineCurve(poly);
                return true;
            }

            List<Point3d> cleanedPoints = new List<Point3d>();
            for (int i = 0; i < n; i++)
            {
                // Get the previous point, current point, and next point
                int prevIndex = (i - 1 + n) % n;
                // Indices wrap around, so on an open curve each end sees the opposite end as a
                // neighbour. This has no effect only because the ends are always kept below.
                int nextIndex = (i + 1) % n;

                Point3d prevPt = poly[prevIndex];
                Point3d currPt = poly[i];
                Point3d nextPt = poly[nextIndex];

                // Compute directional vectors
                Vector3d v1 = currPt - prevPt;
                Vector3d v2 = nextPt - currPt;

                // Both directions are unit vectors, so the cross product length is the sine of the
                // turning angle, and the test does not depend on segment length. With a Tol() of
                // 0.001, turns below about 0.057 degrees count as straight. A vertex where the
                // path doubles back gives antiparallel directions and a zero cross product, so it
                // is dropped like a vertex on a straight run.
                v1.Unitize();
                v2.Unitize();

                // Calculate the cross product and check if it's significant, indicating a corner point; an open curve keeps its ends
                if ((!isClosed && (i == 0 || i == n - 1)) || Vector3d.CrossProduct(v1, v2).Length > Tol())
                {
                    cleanedPoints.Add(currPt);
                }
            }

            // A closed polyline whose vertices are all collinear keeps no corners and ends up
            // here.
            if (cleanedPoints.Count < 2)
            {
                // If there are fewer than two points, return false
                return false;
            }

            // cleanedPoints[0] is the first kept corner, which need not be poly[0]. If poly[0] lay
            // on a straight run, the seam of the result moves to that corner.
            if (isClosed)
            {
                // Close the polyline
                cleanedPoints.Add(cleanedPoints[0]);
            }

            outline = new PolylineCurve(cleanedPoints);
            return true;
        }

        /// <summary>
        /// Removes duplicates within each branch, keeping the first occurrence and the input order.
        /// Only endpoints are compared, so two different curves with the same ends, such as a line
        /// and an arc, count as duplicates. The cost is quadratic in branch size.
        /// </summary>
        internal static DataTree<Curve> DelDupCrv(DataTree<Curve> input)
        {
            DataTree<Curve> cleanedData = new DataTree<Curve>();

            for (int i = 0; i < input.BranchCount; i++)
            {
                List<Curve> branchCurves = input.Branches[i];
                GH_Path path = input.Paths[i];

                // Create a list to store unique curves
                List<Curve> uniqueCurves = new List<Curve>();

                foreach (Curve currentCurve in branchCurves)
                {
                    bool isDuplicate = false;

                    foreach (Curve uniqueCurve in uniqueCurves)
                    {
                        // Check if both curves have the same direction
                        if (Curve.DoDirectionsMatch(currentCurve, uniqueCurve))
                        {
                            // Check if start and end points match
                            if (!currentCurve.PointAtStart.EpsilonEquals(uniqueCurve.PointAtStart, Tol()))
                            {
                                // A mismatch moves on to the next unique curve rather than ending
                                // the search.
                                continue;
                            }
                            if (!currentCurve.PointAtEnd.EpsilonEquals(uniqueCurve.PointAtEnd, Tol()))
                            {
                                continue;
                            }
                            isDuplicate = true;
                            break;
                        }
                        else
                        {
                            // Directions do not match, check if they are the same when reversed
                            if (currentCurve.PointAtStart.EpsilonEquals(uniqueCurve.PointAtEnd, Tol()))
                            {
                                if (currentCurve.PointAtEnd.EpsilonEquals(uniqueCurve.PointAtStart, Tol()))
                                {
                                    // Curves are equal when one is reversed
                                    isDuplicate = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (!isDuplicate)
                    {
                        // No matching curves found in the list of unique curves, add it
                        uniqueCurves.Add(currentCurve);
                    }
                }

                cleanedData.AddRange(uniqueCurves, path);
            }

            return cleanedData;
        }


        // Generate a list of the indices of the cutlines that overlap with the base line.
        internal static List<int> OverlappedIndex(Curve input, List<Curve> cutlines)
        {
            List<int> results = new List<int>();
            if (!input.TryGetPolyline(out Polyline polyline))
            {
                // If the curve cannot be converted into a polyline, return an empty list
                return results;
            }

            // Segment i runs from vertex i to i+1, and the returned indices refer to these
            // segments.
            List<Line> segments = new List<Line>();
            for (int i = 0; i < polyline.Count - 1; i++)
            {
                segments.Add(new Line(polyline[i], polyline[i + 1]));
            }

            for (int i = 0; i < segments.Count; i++)
            {
                Line seg = segments[i];

                foreach (Curve cutter in cutlines)
                {
                    // Length is a cheap filter ahead of the endpoint tests. It also excludes a
                    // cutter that shares the segment's ends but is curved and therefore longer.
                    if (Math.Abs(cutter.GetLength() - seg.Length) > Tol())
                    {
                        continue;
                    }

                    Point3d cutPtStart = cutter.PointAtStart;
                    Point3d cutPtEnd = cutter.PointAtEnd;

                    bool overlapsForward = seg.From.DistanceTo(cutPtStart) < Tol() && seg.To.DistanceTo(cutPtEnd) < Tol();
                    bool overlapsReverse = seg.From.DistanceTo(cutPtEnd) < Tol() && seg.To.DistanceTo(cutPtStart) < Tol();

                    if (overlapsForward || overlapsReverse)
                    {
                        results.Add(i);
                        break; // Add this segment index only once, then move to next segment
                    }
                }
            }

            return results;
        }

        

        // Helper function to check if a polyline is "square-like"
        internal static bool IsSquareLike(Polyline pl,out Curve centerLine)
        {
            // centerLine stays null whenever false is returned.
            centerLine = null;
            List<Line> segs = new List<Line>();
            // A closed rectangle has five vertices and gives four segments here.
            for (int i = 0; i < pl.Count - 1; i++)
            {
                segs.Add(new Line(pl[i], pl[i + 1]));
            }

            if (segs.Count < 4)
            {
                return false; // Not enough segments to form a typical rectangle/square
            }

            // Sort segments by length to find the two longest ones
            List<Line> sortedSegs = segs.OrderByDescending(e => e.Length).ToList();

            Line longestSeg1 = sortedSegs[0];
            Line longestSeg2 = sortedSegs[1];
            // Index Count-2 is the second-shortest segment, not the shortest. For a 10 by 4
            // rectangle the ratio is 10/4 = 2.5 and passes; a 10 by 6 one gives 1.67 and is
            // rejected. A zero-length segment there makes the ratio infinite, which passes.
            Line shortestSeg1 = sortedSegs[sortedSegs.Count - 2];

            // Check if the longest segments are significantly longer than the shortest segment
            if (longestSeg1.Length / shortestSeg1.Length < 2)
            {
                return false;
            }

            // Check if the longest two segments are roughly parallel
            Vector3d dir1 = longestSeg1.Direction;
            Vector3d dir2 = longestSeg2.Direction;
            dir1.Unitize();
            dir2.Unitize();
            // Abs lets opposite sides of a closed loop, which run in opposite directions, count as
            // parallel. cos(5°) is about 0.9962, so dot must be at least that.
            double dot = Math.Abs(dir1 * dir2);
            double angleTol = RhinoMath.ToRadians(5); // 允许 5 度误差
            if (dot < Math.Cos(angleTol))
            {
                return false;
            }

            // Calculate the shorter pair's midpoints
            List<Line> candPairs = new List<Line>
            {
                new Line(longestSeg1.From, longestSeg2.From),
                new Line(longestSeg1.From, longestSeg2.To),
                new Line(longestSeg1.To, longestSeg2.From),
                new Line(longestSeg1.To, longestSeg2.To)
            };
            // Sort by length to get the two shortest lines
            candPairs.Sort((a, b) => a.Length.CompareTo(b.Length));
            // Of the four end-to-end pairings, the two shortest join the near ends of the long
            // sides, i.e. the short sides of a rectangle. For corners (0,0),(10,0),(10,4),(0,4)
            // these are the lines at x=0 and x=10, and the center line runs between (0,2) and
            // (10,2). In a true rectangle the two have equal length and List.Sort is not stable,
            // so which end the center line starts at is not fixed.
            Line shorterPair1 = candPairs[0];
            Line shorterPair2 = candPairs[1];
            Point3d shorterPair1midpoint = shorterPair1.PointAt(0.5);
            Point3d shorterPair2midpoint = shorterPair2.PointAt(0.5);
            centerLine = new Line(shorterPair1midpoint, shorterPair2midpoint).ToNurbsCurve();
            return true;
        }

        internal static DataTree<T> UpperBranch<T>(DataTree<T> input)
        {
            DataTree<T> upperBranched = new DataTree<T>();

            if (input == null || input.DataCount == 0)
            {
                return upperBranched;
            }

            for (int i = 0; i < input.BranchCount; i++)
            {
                GH_Path originalPath = input.Paths[i];
                List<T> branchData = input.Branches[i];

                for (int j = 0; j < branchData.Count; j++)
                {
                    // Each item gets its own branch: path {0;1} holding three items becomes
                    // {0;1;0}, {0;1;1} and {0;1;2}. Empty branches produce nothing and disappear.
                    GH_Path newPath = originalPath.AppendElement(j);
                    upperBranched.Add(branchData[j], newPath);
                }
            }
            return upperBranched;
        }

        internal static DataTree<T> LowerBranch<T>(DataTree<T> input)
        {
            DataTree<T> lowerBranched = new DataTree<T>();

            foreach (GH_Path path in input.Paths)
            {
                GH_Path newPath;
                // A path with a single index has nothing to drop and is kept.
                if (path.Length < 2)
                {
                    newPath = path;
                }
                else
                {
                    int[] indices = path.Indices;
                    int[] destIndices = new int[indices.Length - 1];
                    Array.Copy(indices, destIndices, indices.Length - 1);
                    // Branches that differ only in their last index merge in path order:
                    // {0;0}[a,b] and {0;1}[c] become {0}[a,b,c].
                    newPath = new GH_Path(destIndices);
                }

                List<T> branchData = input.Branch(path); // Access the branch with the old path
                foreach (T item in branchData)
                {
                    lowerBranched.Add(item, newPath); // Add items to the new lower-level path
                }
            }

            return lowerBranched;
        }

        // To devide two branches of points
        // baseCrv: Base lines 
        // touchedCrv: Touched target lines
        // OUTPUT: (touchedPts,unTouchedPts)
        internal static (DataTree<Point3d> touchedPts, DataTree<Point3d> unTouchedPts) TouchedAndUntouchedPt(DataTree<Curve> baseCrv, DataTree<Curve> touchedCrv)
        {
            DataTree<Point3d> pts_touch = new DataTree<Point3d>();
            DataTree<Point3d> pts_noTouch = new DataTree<Point3d>();

            foreach (GH_Path path in baseCrv.Paths)
            {
                List<Curve> branchGlobal = baseCrv.Branch(path);
                // A path missing from touchedCrv leaves every endpoint of that branch untouched.
                List<Curve> branchTouched = touchedCrv.PathExists(path) ? touchedCrv.Branch(path) : new List<Curve>();

                foreach (Curve aCurve in branchGlobal)
                {
                    // Every curve adds exactly two points, start before end; a closed curve adds
                    // the same location twice.
                    Point3d ptStart = aCurve.PointAtStart;
                    Point3d ptEnd = aCurve.PointAtEnd;

                    bool hitS = false;
                    bool hitE = false;

                    // Check if the start or end point intersects with any curve in branchB
                    foreach (Curve bCurve in branchTouched)
                    {
                        // Intersect the current curve from branchA with all curves from branchB to find intersection points
                        CurveIntersections intersection = Intersection.CurveCurve(aCurve, bCurve, Tol(), Tol());
                        if (intersection == null)
                        {
                            continue;
                        }

                        foreach (IntersectionEvent intersec in intersection)
                        {
                            // Only point events count, so an endpoint lying inside an overlap
                            // region with another curve is classified as untouched.
                            if (intersec.IsPoint)
                            {
                                // PointA lies on aCurve, the curve whose endpoints are tested.
                                Point3d Pt = intersec.PointA;
                                if (Pt.DistanceTo(ptStart) < Tol())
                                {
                                    hitS = true;
                                }

                                if (Pt.DistanceTo(ptEnd) < Tol())
                                {
                                    hitE = true;
                                }
                            }
                        }

                    }

                    // Classify points into touched (ptTouched) and untouched (ptUnTouched) lists
                    if (hitS)
                    {
                        pts_touch.Add(ptStart, path);
                    }
                    else
                    {
                        pts_noTouch.Add(ptStart, path);
                    }

                    if (hitE)
                    {
                        pts_touch.Add(ptEnd, path);
                    }
                    else
                    {
                        pts_noTouch.Add(ptEnd, path);
                    }
                }
            }

            // Return the points of curves in A that touched and did not touch those in B
            return (pts_touch, pts_noTouch);
        }

        internal static DataTree<Vector3d> GetPointVector(DataTree<Curve> curves, DataTree<Point3d> pts)
        {
            DataTree<Vector3d> results = new DataTree<Vector3d>();

            // Iterate over each path (branch) in the Points tree
            foreach (GH_Path path in pts.Paths)
            {
                // Check if the same path exists in the Curves tree
                if (!curves.PathExists(path))
                {
                    // If the path doesn't exist, skip this iteration
                    continue;
                }

                // A points branch with no curves branch at the same path yields no vectors at all.
                List<Point3d> ptslist = pts.Branch(path);
                List<Curve> curveslist = curves.Branch(path);

                // For each point in the current points branch
                foreach (Point3d point in ptslist)
                {
                    bool matched = false;
                    // For each curve in the current curves branch
                    foreach (Curve curve in curveslist)
                    {
                        Point3d cvStart = curve.PointAtStart;
                        Point3d curveEnd = curve.PointAtEnd;

                        // Check if the point is not close to the start or the end of the curve
                        if (point.DistanceTo(cvStart) > Tol() && point.DistanceTo(curveEnd) > Tol())
                        {
                            continue; // Skip this curve if the point is close to neither its start nor its end
                        }
                        
                        // Get the closest param parameter on the curve to the point
                        if (!curve.ClosestPoint(point, out double tValue))
                        {
                            continue;
                        }

                        Vector3d cvVectorAtParam = curve.TangentAt(tValue);
                        if (!cvVectorAtParam.Unitize())
                        {
                            continue;
                        }
                        // Tangents follow the curve direction, so at the end they already point
                        // away from the curve; at the start the tangent is reversed to point
                        // outward too. If both ends are within tolerance of the point, the start
                        // wins and the vector is reversed.
                        if (point.DistanceTo(cvStart) < Tol())
                        {
                            cvVectorAtParam.Reverse();
                        }

                        results.Add(cvVectorAtParam, path);
                        matched = true;
                        break; // Exit the loop since we found a matching curve for this point
                    }

                    // Vector3d.Unset keeps one output per point, so results stay index-aligned
                    // with pts. ExpandCrv needs this, since it skips any branch whose point and
                    // vector counts differ.
                    if (!matched)
                    {
                        results.Add(Vector3d.Unset, path);
                    }

                }
            }

            // Return the DataTree of accessed unit vectors
            return results;
        }

        internal static DataTree<Curve> ExpandCrv(DataTree<Point3d> pts, DataTree<Vector3d> vecs, DataTree<Curve> targetLines)
        {
            /*
Purpose: Extends lines from the input points along their corresponding vectors to the nearest intersection with the target lines.
Parameters:

    pts: DataTree of start points.
    vecs: DataTree of vectors corresponding to each point, indicating the direction.
    targetLines: DataTree of curves representing the limits.

Points in pts branches correspond directly to vectors in vecs branches based on their index (i-th point takes the i-th vector).
Process:

    Iterate Through Paths:
        Only paths that exist in all input data trees are handled, and only where the point and vector counts match.
    Determine Limits:
        For each point-vector pair, a long line is drawn along the vector and intersected with all target lines of the same path.
        The closest intersection (excluding the point itself) is kept.
    Output:
        A line from the point to the closest intersection; points without an intersection are skipped.

*/
            DataTree<Curve> crvResults = new DataTree<Curve>();

            foreach (GH_Path path in pts.Paths)
            {
                if (!vecs.PathExists(path) || !targetLines.PathExists(path))
                {
                    continue;
                }

                List<Point3d> ptslist = pts.Branch(path);
                List<Vector3d> vecslist = vecs.Branch(path);
                List<Curve> tgliList = targetLines.Branch(path);

                if (ptslist.Count != vecslist.Count)
                {
                    continue;
                }

                for (int i = 0; i < ptslist.Count; i++)
                {
                    Point3d point = ptslist[i];
                    Vector3d vecAtPoint = vecslist[i];
                    vecAtPoint.Unitize();

                    // The ray is 1000000 units long; target lines farther than that are never
                    // found.
                    Line lineAlongVec = new Line(point, point + vecAtPoint * 1000000);
                    Curve crvAlongVec = lineAlongVec.ToNurbsCurve();


                    double shortestDistance = double.MaxValue;
                    Point3d Ptresult = Point3d.Unset;

                    foreach (Curve tgRadial in tgliList)
                    {
                        if (tgRadial == null || !tgRadial.IsValid)
                        {
                            continue;
                        }

                        CurveIntersections events = Intersection.CurveCurve(crvAlongVec, tgRadial, Tol(), Tol());
                        if (events == null || events.Count == 0)
                        {
                            continue;
                        }

                        foreach (IntersectionEvent ev in events)
                        {
                            if (!ev.IsPoint)
                            {
                                continue;
                            }

                            Point3d intersectionPt = ev.PointA;
                            // Without this, a point lying on a target line would hit at distance
                            // zero and give a degenerate line.
                            if (intersectionPt.DistanceTo(point) < Tol())
                            {
                                continue; // Ignore the point itself
                            }

                            double distance = point.DistanceTo(intersectionPt);
                            if (distance >= shortestDistance)
                            {
                                continue;
                            }

                            shortestDistance = distance;
                            Ptresult = intersectionPt;
                        }
                    }

                    // Points with no hit produce no curve, so once any point misses, output
                    // indices stop matching pts.
                    if (Ptresult != Point3d.Unset)
                    {
                        Line ln = new Line(point, Ptresult);
                        crvResults.Add(ln.ToNurbsCurve(), path);
                    }
                }
            }
            return crvResults;
        }

        internal static (DataTree<Point3d> touched, DataTree<Point3d> untouched) PtTouchToCrv(DataTree<Point3d> points, DataTree<Curve> curves)
        {
            DataTree<Point3d> touchedPoints = new DataTree<Point3d>();
            DataTree<Point3d> unTouchedPoints = new DataTree<Point3d>();

            foreach (GH_Path path in points.Paths)
            {
                List<Point3d> branchPoints = points.Branch(path);
                // A path absent from curves, or an empty curve branch, sends every point of that
                // branch to untouched.
                List<Curve> branchCurves = curves.Branch(path);

                if (branchPoints == null)
                {
                    continue;
                }

                if (branchCurves == null || branchCurves.Count == 0)
                {
                    unTouchedPoints.AddRange(branchPoints, path);
                    continue;
                }

                foreach (Point3d pt in branchPoints)
                {
                    bool isTouched = false;

                    foreach (Curve curve in branchCurves)
                    {
                        // A point touches when its closest point on some curve is within Tol();
                        // any point along the curve counts, not just the ends.
                        if (curve.ClosestPoint(pt, out double t))
                        {
                            Point3d closestPoint = curve.PointAt(t);
                            if (pt.DistanceTo(closestPoint) < Tol())
                            {
                                isTouched = true;
                                break; // Exit early since we found a touch
                            }
                        }
                    }

                    // Classify based on isTouched result
                    if (isTouched)
                    {
                        touchedPoints.Add(pt, path); // Add to touched if pt matches any curve
                    }
                    else
                    {
                        unTouchedPoints.Add(pt, path); // Add to not touched if no close curve point found
                    }
                }
            }

            return (touched: touchedPoints, untouched: unTouchedPoints);
        }

        internal static DataTree<Curve> CuttingLine(DataTree<Curve> input, DataTree<Curve> cutter)
        {
            DataTree<Curve> result = new DataTree<Curve>();
            for (int i = 0; i < input.BranchCount; i++)
            {
                GH_Path path = input.Paths[i];
                List<Curve> crossCurves = input.Branches[i];
                List<Curve> cutters = cutter.PathExists(path) ? cutter.Branch(path) : new List<Curve>();

                foreach (Curve crossCurve in crossCurves)
                {
                    List<double> paramList = new List<double>();
                    foreach (Curve cutterCrv in cutters)
                    {
                        if (cutterCrv == null || !cutterCrv.IsValid)
                        {
                            continue;
                        }

                        CurveIntersections intersections = Intersection.CurveCurve(crossCurve, cutterCrv, Tol(), Tol());
                        if (intersections == null || intersections.Count == 0)
                        {
                            continue;
                        }

                        foreach (IntersectionEvent inter in intersections)
                        {
                            if (inter.IsPoint)
                            {
                                // The 5 × Tol() margin is measured in the curve's parameter space,
                                // not in length, so its size depends on the domain. Hits at or
                                // near either end are dropped and do not split the curve there.
                                double paramAtCrossCurve = inter.ParameterA;

                                // Check if the parameter is not at the start or end of the curve
                                if (paramAtCrossCurve > crossCurve.Domain.T0 + Tol() * 5 &&
                                    paramAtCrossCurve < crossCurve.Domain.T1 - Tol() * 5)
                                {
                                    paramList.Add(paramAtCrossCurve);
                                }
                            }
                        }

                    }

                    // Distinct removes only exactly equal parameters; near-equal values from
                    // cutters crossing at one point stay separate.
                    paramList = paramList.Distinct().OrderBy(t => t).ToList(); // Sort and remove duplicates

                    if (paramList.Count == 0)
                    {
                        result.Add(crossCurve, path); // No intersections, keep the curve as is
                    }
                    else
                    {
                        Curve[] splitCurves = crossCurve.Split(paramList);
                        if (splitCurves != null && splitCurves.Length > 0)
                        {
                            foreach (Curve splitCurve in splitCurves)
                            {
                                result.Add(splitCurve, path); // Add split curves if any
                            }
                        }
                        else
                        {
                            result.Add(crossCurve, path); // Fallback if split is unsuccessful
                        }
                    }
                }
            }

            return result;
        }

        // Function: Takes a surface and an array of curves and split the surface with the curves.
        // Paras:
        // input - surface input
        // CutLines - curves used as border to cut the surface
        internal static DataTree<Brep> CutSurface(DataTree<Brep> input, DataTree<Curve> CutLines)
        {
            DataTree<Brep> Results = new DataTree<Brep>();
            foreach (GH_Path path in input.Paths)
            {
                foreach (Brep srf in input.Branch(path))
                {
                    List<Curve> crvs = CutLines.PathExists(path) ? CutLines.Branch(path) : new List<Curve>();
                    Brep[] pieces = srf.Split(crvs, Tol());
                    // When Split gives null or no pieces, the original brep is kept below.
                    if (pieces != null && pieces.Length > 0)
                    {
                        Results.AddRange(pieces, path);
                        continue;
                    }
                    
                    Results.Add(srf, path);
                }
            }
            return Results;
        }

        /// <summary>
        /// Only endpoints are compared, in either order. A polyline in b matches only when a's ends
        /// equal the ends of one single segment; a curve spanning several segments does not match.
        /// </summary>
        internal static bool IsEdgeMatched(Curve a, DataTree<Curve> b)
        {
            /*
         Edge Match 0.2
            Object table:
            A: ONE curve
            B: A list of (Could be empty list) of polylines

            1: See if the input A and input B are all valid
            IF NOT: return false

            2: iterate over each curve in b 
                IF:
        [1] curve in b is a polyline
                    THEN: Get the segments of this polyline transform to lines
                        iterate through each segment
                            IF:
                                check if two ends of this segment match current curve ? in anyway : continue;
                            
                            THEN: return TRUE
                            ELSE: continue;

                [0] curve in b is not a polyline
                    THEN: Get start and end of current curve in b
                        IF TWO curves match in anyway THEN: return TRUE
                        ELSE: continue;

            3: reach here: 
            Impossible to be 2 overlapped curve, so if loop break means nothing overlap. return FALSE.
            */
            if (a == null || b == null)
            {
                return false;
            }

            if (b.DataCount == 0)
            {
                return false;
            }

            Point3d ptAtCurveAStart = a.PointAtStart;
            Point3d ptAtCurveAEnd = a.PointAtEnd;

            // Iterate each curve in b
            foreach (GH_Path path in b.Paths)
            {
                foreach (Curve curve in b.Branch(path))
                {
                    if (curve == null)
                    {
                        continue;
                    }


                    if (curve.TryGetPolyline(out Polyline polyline))
                    {
                        Line[] segments = polyline.GetSegments();

                        foreach (Line segment in segments)
                        {
                            bool match1 = segment.From.DistanceTo(ptAtCurveAStart) < Tol() && segment.To.DistanceTo(ptAtCurveAEnd) < Tol();
                            bool match2 = segment.From.DistanceTo(ptAtCurveAEnd) < Tol() && segment.To.DistanceTo(ptAtCurveAStart) < Tol();

                            if (match1 || match2)
                            {
                                return true;
                            }
                        }
                    }
                    else
                    {
                        Point3d ptAtCurveBStart = curve.PointAtStart;
                        Point3d ptAtCurveBEnd = curve.PointAtEnd;

                        bool m1 = ptAtCurveBStart.DistanceTo(ptAtCurveAStart) < Tol() && ptAtCurveBEnd.DistanceTo(ptAtCurveAEnd) < Tol();
                        bool m2 = ptAtCurveBStart.DistanceTo(ptAtCurveAEnd) < Tol() && ptAtCurveBEnd.DistanceTo(ptAtCurveAStart) < Tol();

                        if (m1 || m2)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same test against a single curve; a is read before any check, so it must not be null.
        /// </summary>
        internal static bool IsEdgeMatched(Curve a, Curve b)
        {
            Point3d ptAtCurveAStart = a.PointAtStart;
            Point3d ptAtCurveAEnd = a.PointAtEnd;
            if (b == null)
            {
                return false;
            }
            if (b.TryGetPolyline(out Polyline polyline))
            {
                Line[] segments = polyline.GetSegments();

                foreach (Line segment in segments)
                {
                    bool match1 = segment.From.DistanceTo(ptAtCurveAStart) < Tol() && segment.To.DistanceTo(ptAtCurveAEnd) < Tol();
                    bool match2 = segment.From.DistanceTo(ptAtCurveAEnd) < Tol() && segment.To.DistanceTo(ptAtCurveAStart) < Tol();

                    if (match1 || match2)
                    {
                        return true;
                    }
                }
            }
            else
            {
                Point3d ptAtCurveBStart = b.PointAtStart;
                Point3d ptAtCurveBEnd = b.PointAtEnd;

                bool m1 = ptAtCurveBStart.DistanceTo(ptAtCurveAStart) < Tol() && ptAtCurveBEnd.DistanceTo(ptAtCurveAEnd) < Tol();
                bool m2 = ptAtCurveBStart.DistanceTo(ptAtCurveAEnd) < Tol() && ptAtCurveBEnd.DistanceTo(ptAtCurveAStart) < Tol();

                if (m1 || m2)
                {
                    return true;
                }
            }
            return false;
        }



        internal static DataTree<T> MoveObject<T>(DataTree<T> input, string axis, double number) where T : GeometryBase
        {
            DataTree<T> result = new DataTree<T>();

            BoundingBox totalBoundingBox = BoundingBox.Empty;

            // Compute the overall bounding box.
            foreach (GH_Path path in input.Paths)
            {
                foreach (T geom in input.Branch(path))
                {
                    if (geom != null)
                    {
                        totalBoundingBox.Union(geom.GetBoundingBox(true));
                    }
                }
            }

            // Translate: Determine direction of translation.
            Vector3d translationVector = Vector3d.Zero;
            // Axis matching is case-insensitive and checked in x, y, z order, so "xy" moves along
            // X. A string with none of them gives a zero translation and plain copies.
            string axisLower = axis.ToLower();
            if (axisLower.Contains("x"))
            {
                translationVector = new Vector3d(number, 0, 0);
            }
            else if (axisLower.Contains("y"))
            {
                translationVector = new Vector3d(0, number, 0);
            }
            else if (axisLower.Contains("z"))
            {
                translationVector = new Vector3d(0, 0, number);
            }

            Transform xform = Transform.Translation(translationVector);

            foreach (GH_Path path in input.Paths)
            {
                foreach (T geom in input.Branch(path))
                {
                    if (geom != null)
                    {
                        // Items are duplicated so the input geometry is left unchanged; null items
                        // are dropped from the result.
                        T dup = (T)geom.Duplicate();
                        dup.Transform(xform);
                        result.Add(dup, path);
                    }
                }
            }

            return result;
        }



        internal static (DataTree<Brep> upper, DataTree<Brep> mid, DataTree<Brep> lower) AngleCalculation(DataTree<Brep> input)
        {
            DataTree<Brep> upper = new DataTree<Brep>();
            DataTree<Brep> mid = new DataTree<Brep>();
            DataTree<Brep> lower = new DataTree<Brep>();

            foreach (GH_Path path in input.Paths)
            {
                List<Brep> breps = input.Branch(path);
                foreach (Brep brep in breps)
                {
                    // Loop through each face in the Brep
                    foreach (BrepFace face in brep.Faces)
                    {
                        // Get the normal at the center of the face
                        face.ClosestPoint(face.GetBoundingBox(false).Center, out double u, out double v);
                        // The normal is taken at the face point nearest the bounding-box center;
                        // for a curved or L-shaped face this may not represent the whole face.
                        Vector3d normal = face.NormalAt(u, v);
                        normal.Unitize();
                        // Abs puts faces facing up and faces facing down in the same group. The
                        // test is on a unit component, so Tol() acts as a slope threshold: a 1°
                        // tilt gives Z ≈ 0.99985, which is within a Tol() of 0.001 of 1.
                        if (Math.Abs(Math.Abs(normal.Z) - 1) < Tol())
                        {
                            upper.Add(face.DuplicateFace(false), path); // |Normal.Z| = 1, upper surfaces
                        }
                        else if (Math.Abs(normal.Z) < Tol())
                        {
                            mid.Add(face.DuplicateFace(false), path); // Normal.Z = 0, mid surfaces
                        }
                        else
                        {
                            // Every face that is neither horizontal nor vertical within tolerance
                            // lands here, whatever its height.
                            lower.Add(face.DuplicateFace(false), path); // lower surfaces
                        }
                    }
                }
            }
            return (upper, mid, lower);
        }

        internal static DataTree<Curve> JoinCrv(DataTree<Curve> input)
        {
            /*
            JoinCrv 0.1
            Join a group of curve together. Could be interupted but the series index is correctly returned.
            */
            DataTree<Curve> results = new DataTree<Curve>();

            // Iterate through each branch in the DataTree.
            for (int i = 0; i < input.BranchCount; i++)
            {
                GH_Path path = input.Paths[i];
                List<Curve> branchCurves = input.Branch(path);

                // Empty branches are dropped from the result.
                if (branchCurves.Count == 0)
                {
                    continue;
                }

                // Join all curves in the branch together.
                Curve[] joinedResults = Curve.JoinCurves(branchCurves, Tol());

                // Joined output replaces the branch, so it can hold fewer curves than the input.
                // The originals are kept only when JoinCurves returns null or nothing.
                if (joinedResults != null && joinedResults.Length > 0)
                {
                    foreach (Curve crv in joinedResults)
                    {
                        results.Add(crv, path);
                    }
                    continue;
                }
                
                // Joining failed, add the original curves
                foreach (Curve curve in branchCurves)
                {
                    results.Add(curve, path);
                }
            }

            return results;
        }
    }
}
